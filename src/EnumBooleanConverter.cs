using System;
using System.Windows;
using System.Windows.Data;

namespace PopUp3D
{
    /// <summary>
    /// Maps an enum-valued source to one boolean per option. Convert is true when the value equals
    /// ConverterParameter, and ConvertBack writes the parameter only when the target becomes true;
    /// on false, Binding.DoNothing leaves the source untouched.
    /// </summary>
    public class EnumBooleanConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value.Equals(parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if ((bool)value)
                return parameter;

            return Binding.DoNothing;
        }
        #endregion
    }
}
