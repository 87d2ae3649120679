using System.Globalization;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.Helpers
{
    /// <summary>
    /// Ensure that user input refers to a valid double value.
    /// </summary>
    internal class DoubleValueValidationRule : ValidationRule
    {
        public DoubleValueValidationRule() : base() { }

        /// <summary>
        /// Validate a given UI input.
        /// </summary>
        /// <param name="value">UI input to be validated.</param>
        /// <param name="cultureInfo">Current culture.</param>
        /// <returns>Flags indicating if the input is valid; and related information.</returns>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (!Validator.ValidateDoubleValue(value.ToString(), true, out var validationMessage))
                return new ValidationResult(false, validationMessage);

            return ValidationResult.ValidResult;
        }
    }
}
