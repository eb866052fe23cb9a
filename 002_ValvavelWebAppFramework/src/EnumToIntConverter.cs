/*
 * Converts between an enum value and an integer. Convert unboxes the value to int, which throws
 * for enums whose underlying type isn't int. ConvertBack parses the text case-insensitively, so
 * both "2" and a member name work.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace Valvavel.WebApp.Framework
{
    public class EnumToIntConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is Enum))
            {
                throw new ArgumentException("An enum type must be provided");
            }

            return (int)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Enum.Parse(targetType, value.ToString(), true);
        }
    }
}
