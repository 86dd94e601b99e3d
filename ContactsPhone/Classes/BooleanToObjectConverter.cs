/*
 * Binding converter that picks TrueObject or FalseObject for a boolean and, in reverse, reports
 * whether a value equals TrueObject.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace ContactsPhone.Classes
{
    public class BooleanToObjectConverter<T> : IValueConverter
    {
        public T FalseObject { get; set; }

        public T TrueObject { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ((bool)value) ? this.TrueObject : this.FalseObject;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            T item = (T)value;
            // Every value not equal to TrueObject, FalseObject included, converts back to false.
            return item.Equals(this.TrueObject);
        }
    }
}
