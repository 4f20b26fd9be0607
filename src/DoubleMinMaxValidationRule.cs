/*
 * Validates text in a bound field as a double between MinValue and MaxValue, both inclusive.
 * Empty, unparsable and out-of-range input each get a localized error, and Unit appears only in
 * the range message.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace PopUp3D
{
    class DoubleMinMaxValidationRule : ValidationRule
    {
        #region Variables
        private double _minValue;
        private double _maxValue;
        #endregion
        #region Methods

        #region ValidationRule Members

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string inputValue = Convert.ToString(value);
            // Convert.ToString turns null into an empty string, so a missing value gets the
            // empty-value error instead of throwing.
            if (string.IsNullOrEmpty(inputValue))
            {
                return new ValidationResult(false, PopUp3D.Properties.Resources.EmptyValueError);
            }
            double doubleValue = 0;
            // Parsing uses the current culture's number format; the cultureInfo argument is not
            // consulted.
            if (!double.TryParse(inputValue, out doubleValue))
            {
                return new ValidationResult(false, PopUp3D.Properties.Resources.NaNValueError);
            }

            // With MinValue 0 and MaxValue 10, the value 10 passes and 10.5 fails. Bounds that are
            // never set both default to 0.
            if (doubleValue < MinValue || doubleValue > MaxValue)
            {
                string errorString = string.Format(PopUp3D.Properties.Resources.ValueeLimitError, MinValue, MaxValue, Unit);
                return new ValidationResult(false, errorString);
            }

            return ValidationResult.ValidResult;
        }

        #endregion

        #endregion
        #region Properties
        public double MinValue
        {
            get { return _minValue; }
            set { _minValue = value; }
        }
        public double MaxValue
        {
            get { return _maxValue; }
            set { _maxValue = value; }
        }
        public string Unit { get; set; }
        #endregion
    }
}
