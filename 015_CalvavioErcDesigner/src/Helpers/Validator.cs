/*
 * Validates text from editor fields: identifiers, IP addresses, unsigned integers, DMX addresses,
 * numbers, durations and serial board addresses. Each method returns whether the value is
 * acceptable and sets a user-facing message, which is empty on success. Methods with a notEmpty
 * flag accept null or empty input unless the flag is set, and parse only non-empty text.
 */
using System.Linq;
using System.Net;

namespace Calvavio.ErcDesigner.Helpers;

internal static class Validator
{
    /// <summary>
    /// Requires a non-empty value made only of Unicode letters, digits, '_' or '-': 'Door-1_a'
    /// passes, while 'Door 1' fails on the space.
    /// </summary>
    public static bool ValidateIdentifier(string? objectId, out string errorMessage)
    {
        bool isValid = true;
        errorMessage = string.Empty;

        if (string.IsNullOrEmpty(objectId))
        {
            isValid = false;
            errorMessage = "This field cannot be empty.";
        }

        else if (!objectId.All(x => char.IsLetterOrDigit(x) || x == '_' || x == '-'))
        {
            isValid = false;
            errorMessage = "This field can only contain letters, digits, '_'.";
        }

        return isValid;
    }
    public static bool ValidateIpAddress(string? value, bool notEmpty,
        out string errorMessage)
    {
        bool isValid = true;
        errorMessage = string.Empty;

        if (notEmpty && string.IsNullOrEmpty(value))
        {
            isValid = false;
            errorMessage = "This field cannot be empty.";
        }
        else
        {
            if (!string.IsNullOrEmpty(value) && !IPAddress.TryParse(value, out _))
            {
                isValid = false;
                errorMessage = "The value entered should be an IP Address.";
            }
        }

        return isValid;
    }
    public static bool ValidateUIntValue(string? value, bool notEmpty,
        out string errorMessage)
    {
        bool isValid = true;
        errorMessage = string.Empty;

        if (notEmpty && string.IsNullOrEmpty(value))
        {
            isValid = false;
            errorMessage = "This field cannot be empty.";
        }
        else
        {
            // Parsing as uint rejects negative values such as '-1', decimals such as '2.5' and
            // anything above uint.MaxValue.
            if (!string.IsNullOrEmpty(value) && !uint.TryParse(value, out _))
            {
                isValid = false;
                errorMessage = "The value entered should be of an (positive) integer type.";
            }
        }

        return isValid;
    }
    public static bool ValidateDmxAddressValue(string? value, bool notEmpty,
        out string errorMessage)
    {
        bool isValid = true;
        errorMessage = string.Empty;

        if (notEmpty && string.IsNullOrEmpty(value))
        {
            isValid = false;
            errorMessage = "This field cannot be empty.";
        }
        else
        {
            // Accepts whole numbers from 1 to 512 inclusive, the channel range of one DMX
            // universe; '0', '513' and non-numbers fail.
            if (!string.IsNullOrEmpty(value)
                && (!uint.TryParse(value, out uint result) || result < 1 || result > 512))
            {
                isValid = false;
                errorMessage = "The value entered should be between 1 and 512.";
            }
        }

        return isValid;
    }
    public static bool ValidateDoubleValue(string? value, bool notEmpty,
        out string errorMessage)
    {
        bool isValid = true;
        errorMessage = string.Empty;

        if (notEmpty && string.IsNullOrEmpty(value))
        {
            isValid = false;
            errorMessage = "This field cannot be empty.";
        }
        else
        {
            // Parsing uses the invariant culture with float style, so '1.5' and '2e3' pass while
            // '1,5' fails whatever the user's locale.
            if (!string.IsNullOrEmpty(value) && !double.TryParse(value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out _))
            {
                isValid = false;
                errorMessage = "The value entered should be a number.";
            }
        }

        return isValid;
    }
    public static bool ValidateDuration(string? value, bool notEmpty,
        out string errorMessage)
    {
        bool isValid = true;
        errorMessage = string.Empty;

        if (notEmpty && string.IsNullOrEmpty(value))
        {
            isValid = false;
            errorMessage = "This field cannot be empty.";
        }
        else
        {
            // TimeSpan.TryParse uses the current culture; for example, '00:01:30.5' reads as one
            // minute and 30.5 seconds.
            if (!string.IsNullOrEmpty(value) && !TimeSpan.TryParse(value, out _))
            {
                isValid = false;
                errorMessage = "The value entered should be a time format like mm:ss.t";
            }
        }

        return isValid;
    }
    /// <summary>
    /// Requires exactly one letter or digit: 'A' and '7' pass, '10' and '#' fail. Unlike the
    /// optional fields, empty input always fails here.
    /// </summary>
    internal static bool ValidateBoardAddress(string? address, out string errorMessage)
    {
        bool isValid = true;
        errorMessage = string.Empty;

        if (string.IsNullOrEmpty(address))
        {
            isValid = false;
            errorMessage = "This field cannot be empty.";
        }
        else if (address.Length != 1 || !char.IsLetterOrDigit(address[0]))
        {
            isValid = false;
            errorMessage = "The address field for the serial network should be one digit or letter.";
        }

        return isValid;
    }
}
