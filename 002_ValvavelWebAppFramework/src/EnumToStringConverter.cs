/*
 * Shows an enum value as its Description text and maps the text back to a member of the target
 * enum type. Both directions go through EnumValueCache.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace Valvavel.WebApp.Framework
{
    public class EnumToStringConverter : EnumValueCache, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return GetDescriptionForValue((Enum)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return GetValueForDescription((string)value, targetType);
        }
    }
}
