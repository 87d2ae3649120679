/*
 * Derives profile identifiers and checks them against the identifiers of other profiles, comparing
 * without regard to case.
 */
using System.Text.RegularExpressions;

namespace Calvavio.ErcDesigner.Helpers;

internal static class ProfileIdentityValidation
{
    internal static string CreateUniqueId(string? title, IEnumerable<string> otherIds)
    {
        // Each run of characters other than letters, digits, '_' and '-' becomes one underscore,
        // then edge underscores are trimmed, so 'My Profile!' becomes 'My_Profile'; a title with
        // nothing usable falls back to 'Profile'.
        var baseId = Regex.Replace(title ?? string.Empty, @"[^\p{L}\p{Nd}_-]+", "_").Trim('_');
        if (baseId.Length == 0) baseId = "Profile";

        var used = otherIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var candidate = baseId;
        // Suffixes start at 2 and count up until one is free: with 'my_profile' and 'My_Profile_2'
        // taken, the result is 'My_Profile_3'.
        for (var suffix = 2; used.Contains(candidate); ++suffix)
        {
            candidate = $"{baseId}_{suffix}";
        }
        return candidate;
    }

    internal static bool Validate(string? id, string? title,
        IEnumerable<string> otherIds, out string message)
    {
        // The identifier check's own message is replaced with one aimed at profile users.
        if (!Validator.ValidateIdentifier(id, out message))
        {
            message = "The profile has an invalid internal reference. Reimport it or create a new profile.";
            return false;
        }
        if (otherIds.Contains(id, StringComparer.OrdinalIgnoreCase))
        {
            message = "This profile conflicts with an existing profile. Reimport it or create a new profile.";
            return false;
        }
        if (string.IsNullOrWhiteSpace(title))
        {
            message = "Title is required.";
            return false;
        }
        message = string.Empty;
        return true;
    }
}
