/*
 * Value converter from a bool to Visibility, with an optional converter parameter that can invert
 * the mapping. False maps to Collapsed rather than Hidden.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows;

namespace Valvavel.WebApp.Framework
{
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool flag = (bool)value;
            VisibilityConversionType conversionType = VisibilityConversionType.VisibleIfTrue;

            // The parameter is parsed case-insensitively as a VisibilityConversionType name. Any
            // value other than VisibleIfTrue inverts the result, and an unknown name throws from
            // Enum.Parse.
            if (parameter != null)
            {
                conversionType = (VisibilityConversionType)Enum.Parse(typeof(VisibilityConversionType), parameter.ToString(), true);
            }

            if (conversionType == VisibilityConversionType.VisibleIfTrue)
            {
                return flag ? Visibility.Visible : Visibility.Collapsed;
            }

            return flag ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Ignores the parameter: only Visible gives true.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var visibility = (Visibility)value;

            return visibility == Visibility.Visible;                        
        }
    }
}
