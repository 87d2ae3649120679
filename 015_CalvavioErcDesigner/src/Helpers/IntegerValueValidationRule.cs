using System.Windows.Controls;
using System.Globalization;

namespace Calvavio.ErcDesigner.Helpers
{
    /// <summary>
    /// Ensure that user input refers to a valid integer value.
    /// </summary>
    internal class IntegerValueValidationRule : ValidationRule
    {
        public IntegerValueValidationRule() : base() { }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (!Validator.ValidateUIntValue(value.ToString(), true, out var validationMessage))
                return new ValidationResult(false, validationMessage);

            return ValidationResult.ValidResult;
        }
    }
}
