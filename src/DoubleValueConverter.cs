/*
 * Converts between a bound number and its text: any value is shown through ToString, and edited
 * text is parsed back to a double.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace PopUp3D
{
    class DoubleValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
                              CultureInfo culture)
        {
            return value.ToString();
        }


        public object ConvertBack(object value, Type targetType,
                                  object parameter, CultureInfo culture)
        {
            double doubleResult;
            // Text that fails to parse, such as "abc", becomes 0 instead of raising a conversion
            // error.
            if (Double.TryParse((string)value, out doubleResult))
            {
                return doubleResult;
            }
            else
            {
                return 0;
            }
        }
    }
}
