/*
 * A WPF validation rule that passes the bound value's text to Validator.ValidateDmxAddressValue. A
 * rejection becomes a failed result carrying the validator's message.
 */
using System.Globalization;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.Helpers;

/// <summary>
/// ValidationRule for DMX address values.
/// </summary>
internal class DmxAddressValidationRule : ValidationRule
{
    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        if (!Validator.ValidateDmxAddressValue(value.ToString()!, true, out string errorMessage))
            return new ValidationResult(false, errorMessage);

        return ValidationResult.ValidResult;
    }
}
