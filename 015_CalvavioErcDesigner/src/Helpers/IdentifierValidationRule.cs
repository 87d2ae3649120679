/*
 * Adapts Validator.ValidateIdentifier to WPF binding validation. The value's ToString() text is
 * checked, and a failure yields an invalid result that carries the validator's message.
 */
using System.Globalization;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.Helpers
{
    /// <summary>
    /// Ensure that user input refers to a valid identifier.
    /// </summary>
    internal class IdentifierValidationRule : ValidationRule
    {
        public IdentifierValidationRule() : base() { }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (!Validator.ValidateIdentifier(value.ToString(), out var validationMessage))
                return new ValidationResult(false, validationMessage);

            return ValidationResult.ValidResult;
        }
    }
}
