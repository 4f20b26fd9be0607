/*
 * Validates text as a whole number between MinValue and MaxValue inclusive. It uses the same
 * localized empty, not-a-number and range messages as the double rule.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace PopUp3D
{
    public class IntegerMinMaxValidationRule : ValidationRule
    {
        #region Variables
        private Int32 _minValue;
        private Int32 _maxValue;
        #endregion
        #region Methods

        #region ValidationRule Members

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string inputValue = Convert.ToString(value);
            if (string.IsNullOrEmpty(inputValue))
            {
                return new ValidationResult(false, PopUp3D.Properties.Resources.EmptyValueError);
            }
            int intValue = 0;
            // int.TryParse rejects decimals such as "2.5" and values outside the Int32 range, so
            // both get the not-a-number message.
            if (!int.TryParse(inputValue, out intValue))
            {
                return new ValidationResult(false, PopUp3D.Properties.Resources.NaNValueError);
            }

            // With MinValue 1 and MaxValue 100, the values 1 and 100 pass while 0 and 101 fail.
            // The message receives MinValue, MaxValue and Unit in that order.
            if (intValue < MinValue || intValue > MaxValue)
            {
                string errorString = string.Format(PopUp3D.Properties.Resources.ValueeLimitError, MinValue, MaxValue, Unit);
                return new ValidationResult(false, errorString);
            }

            return ValidationResult.ValidResult;
        }

        #endregion

        #endregion
        public Int32 MinValue
        {
            get { return _minValue; }
            set { _minValue = value; }
        }
        public Int32 MaxValue
        {
            get { return _maxValue; }
            set { _maxValue = value; }
        }
        public string Unit { get; set; }
    }
}
