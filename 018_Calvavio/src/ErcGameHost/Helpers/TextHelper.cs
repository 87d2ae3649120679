/*
 * Display names from configuration ids.
 */
using System.Text;

namespace Calvavio.ErcGameHost.Helpers;

internal static class TextHelper
{
    /// <summary>
    /// Puts a space before each capital that follows a lower-case letter or digit, and turns
    /// underscores into spaces: "MainDoor_2" gives "Main Door 2".
    /// </summary>
    internal static string AddSpacesInId(string id)
    {
        if (string.IsNullOrEmpty(id))
            return id;
        var text = new StringBuilder(id.Length + 8);
        for (int i = 0; i < id.Length; i++)
        {
            char c = id[i];
            if (c == '_')
            {
                text.Append(' ');
                continue;
            }
            if (i > 0 && char.IsUpper(c) && char.IsLetterOrDigit(id[i - 1]) && !char.IsUpper(id[i - 1]))
                text.Append(' ');
            text.Append(c);
        }
        return text.ToString();
    }
}
