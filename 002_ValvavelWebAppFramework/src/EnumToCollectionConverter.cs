/*
 * Turns any value of an enum type into the Description texts of every member of that type, using
 * EnumValueCache. The value only selects the type, and converting back is not supported.
 */
using System;
using System.Windows.Data;

namespace Valvavel.WebApp.Framework
{
    public class EnumToCollectionConverter : EnumValueCache, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!(value is Enum))
            {
                throw new System.ArgumentException("An enum type must be provided");
            }

            var enumType = value.GetType();

            return GetAllValueDescriptions(enumType);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
