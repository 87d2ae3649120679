/*
 * Converts between the string form of values and typed objects according to the DataType enum.
 * TryToObject parses a string into a double, a clamped int, a color, an Interpreted, a TimeSpan, a
 * bool or the string itself, and ToObject wraps it so that failure throws FormatException.
 * ToStringAndType goes the other way, picking a DataType from the runtime type and writing a
 * string; TryToObject parses its Float, TimeSpan and Boolean output again.
 */
using Calvavio.ErcBasics.Types;
using System.Drawing;
using System.Globalization;
using System.Xml;


namespace Calvavio.ErcBasics.Helpers
{
    public static class TypeHelper
    {
        /// <summary>
        /// Converts a string into an object.
        /// Throws exception in case of parsing error
        /// </summary>
        /// <param name="stringValue">Value as string.</param>
        /// <param name="dataType">Target type.</param>
        /// <returns>Parsed object.</returns>
        /// <exception cref="FormatException"></exception>
        public static object ToObject(this string stringValue, DataType dataType)
        {
            if (!TryToObject(stringValue, dataType, out var value))
            {
                throw new FormatException($"TypeHelper can't parse value to {dataType}. Value: {stringValue}");
            }
            // The null-forgiving operator holds here because TryToObject returns true only when
            // parsedValue is non-null.
            return value!;
        }

        /// <summary>
        /// Tries to convert a string into an object.
        /// </summary>
        /// <param name="stringValue">Value as string.</param>
        /// <param name="dataType">Target type.</param>
        /// <param name="parsedValue">Parsed object.</param>
        /// <returns>TRUE of succeed, otherwise FALSE.</returns>
        public static bool TryToObject(this string stringValue, DataType dataType, out object? parsedValue)
        {
            parsedValue = null;
            // Any exception thrown inside the switch is turned into a false result instead of
            // reaching the caller.
            try
            {
                switch (dataType)
                {
                    case DataType.Float:
                        if (double.TryParse(stringValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var doubleValue))
                        {
                            parsedValue = doubleValue;
                        }
                        break;

                    case DataType.Integer:
                        // Parsed as long so that out-of-range integers saturate: "3000000000"
                        // becomes int.MaxValue, while values beyond the range of long fail to
                        // parse and yield false.
                        if (long.TryParse(stringValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var intValue))
                        {
                            if (intValue > int.MaxValue)
                            {
                                parsedValue = int.MaxValue;
                            }
                            else if (intValue < int.MinValue)
                            {
                                parsedValue = int.MinValue;
                            }
                            else
                            {
                                parsedValue = (int)intValue;
                            }
                        }
                        break;

                    case DataType.Color:
                        if (ColorHelper.TryParse(stringValue, out var colorValue))
                        {
                            parsedValue = colorValue;
                        }
                        break;

                    case DataType.Interpreted:
                        if (Interpreted.TryParse(stringValue, out var interValue))
                        {
                            parsedValue = interValue;
                        }
                        break;

                    case DataType.TimeSpan:
                        // A plain integer counts as milliseconds, so "1500" gives 1.5 s; otherwise
                        // an ISO 8601 duration such as "PT1M30S" is tried through XmlConvert,
                        // whose errors are swallowed to leave a false result.
                        if (long.TryParse(stringValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ticks))
                        {
                            parsedValue = TimeSpan.FromMilliseconds(ticks);
                        }
                        else
                        {
                            try
                            {
                                parsedValue = XmlConvert.ToTimeSpan(stringValue);
                            }
                            catch { }
                        }
                        break;

                    case DataType.Boolean:
                        // Accepts True and False in any letter case, but not 1 or 0.
                        if (bool.TryParse(stringValue, out var boolValue))
                        {
                            parsedValue = boolValue;
                        }
                        break;

                    default:
                        {
                            // Any other DataType passes the string through unchanged, and a null
                            // string then makes the method return false.
                            parsedValue = stringValue;
                        }
                        break;
                }
            }
            catch (Exception)
            {
                return false;
            }
            // Success means a value was produced, not just that no exception occurred.
            return parsedValue != null;
        }

        /// <summary>
        /// Converts a value into a string and returns also the type (DataType)
        /// </summary>
        /// <param name="value">Value to convert</param>
        /// <param name="dataType">Detected type of the value</param>
        /// <returns></returns>
        public static string ToStringAndType(this object value, out DataType dataType)
        {
            // Every case assigns both result and the out dataType before the method returns.
            string result;

            switch (value)
            {
                case float floatvalue:
                    dataType = DataType.Float;
                    // Invariant culture keeps the decimal separator a period, matching the
                    // invariant parse in TryToObject.
                    result = floatvalue.ToString(CultureInfo.InvariantCulture);
                    break;

                case double doublevalue:
                    dataType = DataType.Float;
                    result = doublevalue.ToString(CultureInfo.InvariantCulture);
                    break;

                // Unsigned and char values are also labelled Integer; a char prints as its
                // character, not as its numeric code.
                case uint _:
                case ushort _:
                case ulong _:
                case byte _:
                case int _:
                case short _:
                case long _:
                case char _:
                    dataType = DataType.Integer;
                    result = value.ToString()!;
                    break;

                case Color colorvalue:
                    dataType = DataType.Color;
                    result = ColorHelper.ToHex(colorvalue);
                    break;

                case Interpreted interpretedValue:
                    dataType = DataType.Interpreted;
                    result = interpretedValue.ToJson();
                    break;

                case TimeSpan timespan:
                    dataType = DataType.TimeSpan;
                    // Written as whole milliseconds with any fraction truncated, so 1.5 s becomes
                    // "1500".
                    result = ((long)timespan.TotalMilliseconds).ToString(CultureInfo.InvariantCulture);
                    break;

                case bool _:
                    dataType = DataType.Boolean;
                    result = value.ToString()!;
                    break;

                default:
                    dataType = DataType.String;
                    // Strings and unknown types fall back to ToString, and a null value gives an
                    // empty string.
                    result = (value ?? "").ToString()!;
                    break;
            }
            return result;
        }
    }
}
