using System.Text;


namespace Calvavio.ErcBasics.Helpers
{
    /// <summary>
    /// Picks text by language tag, e.g. "[en-US] Text;[de-DE] Text" with ';' as separator and '\'
    /// as escape character.
    /// </summary>
    public static class GameLanguageHelper
    {
        /// <summary>
        /// Language for not language-speciic text entry. In this case the "[l]" prefix can be omitted.
        /// </summary>
        public const string DefaultLanguage = "Default";

        /// <summary>
        /// Splits text with language tag for comma seperated values in string (e.g. "[en-US] Text").
        /// </summary>
        /// <param name="input">Input string with language tag (e.g. "[en-US] Text").</param>
        /// <returns>(language, text) dependin on the text, if language tag is missing ("") returns as language.</returns>
        public static (string language, string text) SplitLanguageAndText(this string input)
        {
            // Null or empty input gives ("", ""), never null parts.
            if (string.IsNullOrEmpty(input))
            {
                return ("", "");
            }

            var language = "";
            var text = input;

            // A tag needs at least one character between the brackets; "[]x" has ix == 1 and is
            // kept whole as text with language "".
            if (input.Length > 2 && input[0] == '[')
            {
                var ix = input.IndexOf(']');
                if (ix > 1)
                {
                    language = input.Substring(1, ix - 1).Trim();
                    // The text keeps any space after ']', e.g. "[en] Hi" gives text " Hi".
                    text = input.Substring(ix + 1);
                }
            }

            return (language, text);
        }

        /// <summary>
        /// Returns a text for a given list of languages. If language is not found, falls back to first entry.
        /// </summary>
        /// <param name="combinedText">Text that may contain several texts per language.</param>
        /// <param name="currLanguage">Current language.</param>
        /// <returns>Found text.</returns>
        public static string GetLanguageBasedText(string combinedText, string currLanguage)
        {
            // Null or whitespace input is returned unchanged, so this overload can return null.
            if (string.IsNullOrWhiteSpace(combinedText))
            {
                return combinedText;
            }

            var s = combinedText.Trim();

            // Only one leading and one trailing ';' are removed, so ";;a;;" still yields empty
            // entries.
            if (s.Length > 0 && s[0] == ';')
            {
                s = s.Substring(1);
            }

            if (s.Length > 0 && s[s.Length - 1] == ';')
            {
                s = s.Substring(0, s.Length - 1);
            }

            var items = SplitEscaped(s, ';');

            return GetLanguageBasedText(items.ToArray(), currLanguage) ?? "";
        }

        /// <summary>
        /// Returns a text for a given list of languages. If language is not found, falls back to first entry.
        /// </summary>
        /// <param name="textList">List of texts with their associated language (e.g. "[en-US] English", "[de-DE] Deutsch").</param>
        /// <param name="currLanguage">Current language.</param>
        /// <returns>Found text.</returns>
        public static string GetLanguageBasedText(string[] textList, string currLanguage)
        {
            if (textList == null || textList.Length == 0)
            {
                return "";
            }

            // With a single entry no language match is tried; its text is returned whatever its
            // tag.
            if (textList.Length > 1)
            {
                foreach (var text in textList)
                {
                    var (language, txt) = SplitLanguageAndText(text);
                    if (!string.IsNullOrEmpty(language) && language.Equals(currLanguage, StringComparison.OrdinalIgnoreCase))
                    {
                        return txt;
                    }
                }
            }

            // Falls back to the first entry's text when no tag matches, e.g. "[de] A;[en] B" with
            // "fr" gives " A".
            return SplitLanguageAndText(textList[0]).text;
        }

        /// <summary>
        /// Splits on an unescaped separator; "\;" keeps a literal ';' and "\\" a literal backslash.
        /// </summary>
        private static List<string> SplitEscaped(string input, char separator)
        {
            var result = new List<string>();
            if (input == null)
            {
                result.Add(string.Empty);
                return result;
            }

            var current = new StringBuilder();
            var escaping = false;

            foreach (var c in input)
            {
                if (escaping)
                {
                    current.Append(c);
                    escaping = false;
                    continue;
                }

                if (c == '\\')
                {
                    escaping = true;
                    continue;
                }

                if (c == separator)
                {
                    result.Add(current.ToString());
                    current.Clear();
                    continue;
                }

                current.Append(c);
            }

            // A trailing lone backslash is kept as a literal instead of being dropped.
            if (escaping)
            {
                current.Append('\\');
            }

            // The final segment is always added, so n separators always give n + 1 items, even
            // when empty.
            result.Add(current.ToString());
            return result;
        }

    }
}
