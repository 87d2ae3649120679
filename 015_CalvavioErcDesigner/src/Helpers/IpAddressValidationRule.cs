using System.Windows.Controls;
using System.Globalization;

namespace Calvavio.ErcDesigner.Helpers
{
    /// <summary>
    /// Ensure that user input refers to a valid IP v4 address text.
    /// </summary>
    internal class IpAddressValidationRule : ValidationRule
    {
        public IpAddressValidationRule() : base() { }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (!Validator.ValidateIpAddress(value.ToString(), true, out var validationMessage))
                return new ValidationResult(false, validationMessage);

            return ValidationResult.ValidResult;
        }
    }
}
