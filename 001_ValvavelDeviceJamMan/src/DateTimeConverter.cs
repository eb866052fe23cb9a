/*
 * Formats DateTime and TimeSpan values for data binding, using the converter parameter as the
 * format string; with no parameter the value passes through unchanged, and any other type, null
 * included, throws.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Data;
using System.Globalization;

namespace Valvavel.Device.JamMan
{
  public class DateTimeConverter : IValueConverter
  {
    public object Convert ( object value, Type targetType, object parameter, CultureInfo culture)
    {
      if (value is DateTime)
      {
        if (parameter != null)
          return ((DateTime) value).ToString (parameter.ToString ());
      }
      else if (value is TimeSpan)
      {
        if (parameter != null)
          return new DateTime (((TimeSpan) value).Ticks).ToString (parameter.ToString (), culture);
      }
      else
        throw new ArgumentException ();
      return value;
    }

    public object ConvertBack ( object value, Type targetType, object parameter, CultureInfo culture)
    { throw new NotSupportedException (); }
  }

}
