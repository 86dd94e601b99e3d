/*
 * Turns a bound value into true when it is non-null and its ToString is not empty, so a single
 * space or 0 still gives true; it works in one direction only.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace ContactsPhone.Controls
{
    class NonEmptyStringToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            return (value != null) && (value.ToString() != "");
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
