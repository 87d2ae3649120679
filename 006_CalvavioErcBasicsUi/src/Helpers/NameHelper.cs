/*
 * Localizes enum values by looking up the resource key enum_{TypeName}_{Value} in the current UI
 * culture and falling back to the value's own name; GetEnumAsObjectName then strips every space
 * from that text.
 */
using System.Globalization;
using Calvavio.ErcLanguage;

namespace Calvavio.ErcBasicsUi.Helpers
{
    public static class NameHelper
    {
        public static string GetEnumName(this Enum enumValue)
        {
            var enumName = enumValue.GetType().Name;
            var enumString = enumValue.ToString();
            var key = $"enum_{enumName}_{enumString}";
            return Resources.ResourceManager.GetString(key, CultureInfo.CurrentUICulture) ?? enumString;
        }

        public static string GetEnumAsObjectName(Enum enumValue)
        {
            var key = GetEnumName(enumValue);
            return key.Replace(" ", "");
        }
    }
}
