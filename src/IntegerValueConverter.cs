/*
 * Shows any bound value as text through ToString and parses edited text back to an Int32.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace PopUp3D
{
    public class IntegerValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
                              CultureInfo culture)
        {
            return value.ToString();
        }


        public object ConvertBack(object value, Type targetType,
                                  object parameter, CultureInfo culture)
        {
            int intResult;
            // Text that is empty or not a whole number, such as "1.5", becomes 0. A value that is
            // not a string throws on the cast.
            if (Int32.TryParse((string)value, out intResult))
            {
                return intResult;
            }
            else
            {
                return 0;
            }
        }
    }
}
