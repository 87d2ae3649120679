/*
 * Converts function calls between a JSON object of the form {function, arguments} and a one-line
 * JavaScript call, checking each call against the parameter schemas from AiFunctionReferenceTools
 * and against the objects and Logic Components loaded in RoomDirector. The public methods report
 * bad input inside their returned JSON, as valid plus an errors list, rather than by throwing. On
 * the JSON path, ValidateFunctionJson parses the object, types each argument by name and then runs
 * the semantic and project checks; its ValidationResult is either returned as is or turned into
 * script text by CreateJavascriptConversionResult. On the script path, ParseJavascriptFunctionCall
 * and SplitJavascriptArguments cut the text apart, ConvertJavascriptValue types each argument by
 * its position, and the same two checks follow. Parameters are dictionaries read through the keys
 * name, type, nullable, required and position, plus optional minimum and maximum; colors are
 * #RRGGBB in JSON and 0xRRGGBB in scripts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.ViewModels;

namespace Calvavio.ErcDesigner.Services.AISupport.Tools
{
    internal static class AiFunctionConversionTools
    {
        /// <summary>
        /// Shared serializer settings that give compact single-line JSON for every result string
        /// built here.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = false
        };

        /// <summary>
        /// Returns valid, errors and normalizedFunction. normalizedFunction stays null when
        /// validation stops before the arguments object is read, for example on unparsable JSON or
        /// an unknown function.
        /// </summary>
        public static string ValidateJson(string functionJson)
        {
            var validation = ValidateFunctionJson(functionJson);
            return JsonSerializer.Serialize(new
            {
                valid = validation.Errors.Count == 0,
                errors = validation.Errors,
                normalizedFunction = validation.NormalizedFunction
            }, JsonOptions);
        }

        /// <summary>
        /// Produces the same single-item shape that each entry of ConvertJsonArrayToJavascript
        /// carries, apart from the index key.
        /// </summary>
        public static string ConvertJsonToJavascript(string functionJson)
        {
            var validation = ValidateFunctionJson(functionJson);
            return JsonSerializer.Serialize(CreateJavascriptConversionResult(validation), JsonOptions);
        }

        /// <summary>
        /// Each array element is validated and converted on its own, so one bad element never hides
        /// the results of the others. An empty array gives valid true with no results, because All
        /// holds over no items.
        /// </summary>
        public static string ConvertJsonArrayToJavascript(string functionJsonArray)
        {
            if (string.IsNullOrWhiteSpace(functionJsonArray))
            {
                return JsonSerializer.Serialize(new
                {
                    valid = false,
                    errors = new[] { "FunctionJsonArray is empty." },
                    results = Array.Empty<object>()
                }, JsonOptions);
            }

            // Parse errors are caught here rather than in ValidateFunctionJson, because the array
            // text as a whole has to be readable before any element can be handed on.
            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(functionJsonArray);
            }
            catch (JsonException ex)
            {
                return JsonSerializer.Serialize(new
                {
                    valid = false,
                    errors = new[] { $"FunctionJsonArray is not valid JSON. {ex.Message}" },
                    results = Array.Empty<object>()
                }, JsonOptions);
            }

            // The using block runs to the end of the method, and ToArray forces the Select inside
            // it, so every element is read while the document is still open.
            using (document)
            {
                if (document.RootElement.ValueKind != JsonValueKind.Array)
                {
                    return JsonSerializer.Serialize(new
                    {
                        valid = false,
                        errors = new[] { "FunctionJsonArray must be a JSON array." },
                        results = Array.Empty<object>()
                    }, JsonOptions);
                }

                // The counter is incremented inside the lambda. It matches each element's array
                // position only because ToArray enumerates once, in order; a lazy sequence
                // enumerated twice would number the items wrongly.
                var itemIndex = 0;
                var results = document.RootElement.EnumerateArray().Select(item =>
                {
                    var validation = ValidateFunctionJson(item.GetRawText());
                    var result = CreateJavascriptConversionResult(validation);
                    result["index"] = itemIndex++;
                    return result;
                }).ToArray();

                // The top-level valid is true only when every per-item dictionary holds the boxed
                // value true under the key valid.
                return JsonSerializer.Serialize(new
                {
                    valid = results.All(item => item.TryGetValue("valid", out var value) && value is true),
                    results
                }, JsonOptions);
            }
        }

        /// <summary>
        /// Builds the dictionary for a single conversion: errors only when validation failed,
        /// otherwise the script text together with the normalized function. Callers may then add
        /// keys such as index.
        /// </summary>
        private static Dictionary<string, object> CreateJavascriptConversionResult(ValidationResult validation)
        {
            if (validation.Errors.Count > 0)
            {
                return new Dictionary<string, object>
                {
                    ["valid"] = false,
                    ["errors"] = validation.Errors
                };
            }

            // These casts depend on ValidationResult having no errors. In that case
            // ValidateFunctionJson has set NormalizedFunction and Parameters from a schema it
            // found.
            var functionName = (string)validation.NormalizedFunction["function"];
            var arguments = (Dictionary<string, object>)validation.NormalizedFunction["arguments"];
            // Arguments are written in schema position order, not in the order the JSON gave them.
            // An optional argument the JSON left out takes OmittedArgumentDefault, and when that
            // default is null it is written as null. For example, objectId 'DoorOutput' at
            // position 0 and an integer 0 at position 1 give setActive('DoorOutput', 0).
            var javascriptArguments = validation.Parameters
                .OrderBy(parameter => (int)parameter["position"])
                .Select(parameter => FormatJavascriptArgument((string)parameter["type"], arguments.TryGetValue((string)parameter["name"], out var argumentValue) ? argumentValue : OmittedArgumentDefault((string)parameter["name"])))
                .ToArray();

            return new Dictionary<string, object>
            {
                ["valid"] = true,
                ["javascript"] = $"{functionName}({string.Join(", ", javascriptArguments)})",
                ["normalizedFunction"] = validation.NormalizedFunction
            };
        }

        /// <summary>
        /// Turns a script call back into the normalized JSON form. Arguments are matched by
        /// position, so the i-th script argument fills the i-th entry of the parameter list.
        /// </summary>
        public static string ConvertJavascriptToJson(string javascript)
        {
            var parseResult = ParseJavascriptFunctionCall(javascript);
            if (parseResult.Errors.Count > 0)
            {
                return JsonSerializer.Serialize(new
                {
                    valid = false,
                    errors = parseResult.Errors
                }, JsonOptions);
            }

            // The function name is resolved through the same lookup that the JSON path uses, and
            // the canonical name from GetFunctionName is what gets written out.
            var command = AiFunctionReferenceTools.GetCommand(parseResult.FunctionName);
            if (command == null)
            {
                return JsonSerializer.Serialize(new
                {
                    valid = false,
                    errors = new[] { $"Function '{parseResult.FunctionName}' was not found. Use Reference_GetFunctionSchemas to retrieve supported functions." }
                }, JsonOptions);
            }

            // The count has to match exactly. Optional parameters therefore still need a value,
            // which can be null, in script form.
            var parameters = AiFunctionReferenceTools.GetFunctionParameters(command);
            if (parseResult.Arguments.Count != parameters.Count)
            {
                return JsonSerializer.Serialize(new
                {
                    valid = false,
                    errors = new[] { $"Function '{parseResult.FunctionName}' expects {parameters.Count} argument(s), but {parseResult.Arguments.Count} were provided." }
                }, JsonOptions);
            }

            var arguments = new Dictionary<string, object?>(StringComparer.Ordinal);
            var errors = new List<string>();
            // Conversion errors pile up across all arguments instead of stopping at the first one,
            // so a single reply can report every bad argument.
            for (var index = 0; index < parameters.Count; index++)
            {
                var parameter = parameters[index];
                var name = (string)parameter["name"];
                var value = ConvertJavascriptValue(parseResult.Arguments[index], parameter, errors);
                arguments[name] = value;
            }

            var functionName = AiFunctionReferenceTools.GetFunctionName(command);
            var normalizedFunction = new Dictionary<string, object?>
            {
                ["function"] = functionName,
                ["arguments"] = arguments
            };

            // The semantic and project checks run only on cleanly converted arguments. Each later
            // step also runs only when the step before it added no error, so the checks never see
            // missing or mistyped values.
            if (errors.Count == 0)
            {
                errors.AddRange(ValidateFunctionSemantics(command, arguments));
            }

            if (errors.Count == 0)
            {
                errors.AddRange(ValidateProjectReferences(command, arguments));
            }

            return JsonSerializer.Serialize(new
            {
                valid = errors.Count == 0,
                errors,
                normalizedFunction
            }, JsonOptions);
        }

        /// <summary>
        /// Stops at the first structural problem: empty text, invalid JSON, a root that is not an
        /// object, a bad or unknown function, or a bad arguments property. After that point,
        /// argument errors accumulate. NormalizedFunction is set even when argument errors exist,
        /// but arguments that failed stay out of it.
        /// </summary>
        private static ValidationResult ValidateFunctionJson(string functionJson)
        {
            var result = new ValidationResult();
            if (string.IsNullOrWhiteSpace(functionJson))
            {
                result.Errors.Add("FunctionJson is empty.");
                return result;
            }

            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(functionJson);
            }
            catch (JsonException ex)
            {
                result.Errors.Add($"FunctionJson is not valid JSON. {ex.Message}");
                return result;
            }

            using (document)
            {
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    result.Errors.Add("FunctionJson must be a JSON object.");
                    return result;
                }

                if (!root.TryGetProperty("function", out var functionElement) ||
                    functionElement.ValueKind != JsonValueKind.String ||
                    string.IsNullOrWhiteSpace(functionElement.GetString()))
                {
                    result.Errors.Add("Missing or invalid string property 'function'.");
                    return result;
                }

                var command = AiFunctionReferenceTools.GetCommand(functionElement.GetString());
                if (command == null)
                {
                    result.Errors.Add($"Function '{functionElement.GetString()}' was not found. Use Reference_GetFunctionSchemas to retrieve supported functions.");
                    return result;
                }

                if (!root.TryGetProperty("arguments", out var argumentsElement) ||
                    argumentsElement.ValueKind != JsonValueKind.Object)
                {
                    result.Errors.Add("Missing or invalid object property 'arguments'.");
                    return result;
                }

                var parameters = AiFunctionReferenceTools.GetFunctionParameters(command);
                result.Parameters = parameters;
                // Name lookup used only to spot arguments the schema does not know.
                var parametersByName = parameters.ToDictionary(parameter => (string)parameter["name"], StringComparer.Ordinal);
                var normalizedArguments = new Dictionary<string, object?>(StringComparer.Ordinal);

                foreach (var parameter in parameters)
                {
                    var name = (string)parameter["name"];
                    // A missing optional argument is left out of normalizedArguments completely
                    // instead of being stored as null. The script conversion fills it in later.
                    if (!argumentsElement.TryGetProperty(name, out var argumentElement))
                    {
                        if ((bool)parameter["required"])
                        {
                            result.Errors.Add($"Missing required argument '{name}'.");
                        }

                        continue;
                    }

                    // A value that fails its type or range check is not stored, but its error is
                    // recorded in result.Errors.
                    if (TryNormalizeJsonValue(argumentElement, parameter, result.Errors, out var normalizedValue))
                    {
                        normalizedArguments[name] = normalizedValue;
                    }
                }

                // A second pass over the supplied properties rejects extra names, which the loop
                // over parameters cannot notice.
                foreach (var argumentProperty in argumentsElement.EnumerateObject())
                {
                    if (!parametersByName.ContainsKey(argumentProperty.Name))
                    {
                        result.Errors.Add($"Unknown argument '{argumentProperty.Name}' for function '{AiFunctionReferenceTools.GetFunctionName(command)}'.");
                    }
                }

                if (result.Errors.Count == 0)
                {
                    result.Errors.AddRange(ValidateFunctionSemantics(command, normalizedArguments));
                }

                if (result.Errors.Count == 0)
                {
                    result.Errors.AddRange(ValidateProjectReferences(command, normalizedArguments));
                }

                // The canonical name from the schema replaces whatever spelling the caller used to
                // name the function.
                result.NormalizedFunction = new Dictionary<string, object>
                {
                    ["function"] = AiFunctionReferenceTools.GetFunctionName(command),
                    ["arguments"] = normalizedArguments
                };
            }

            return result;
        }

        /// <summary>
        /// Checks one JSON value against its parameter's type and returns false after adding an
        /// error. JSON null is accepted only for nullable parameters and gives a null
        /// normalizedValue. Every type besides integer, number and boolean is handled as a string.
        /// </summary>
        private static bool TryNormalizeJsonValue(
            JsonElement value,
            Dictionary<string, object> parameter,
            ICollection<string> errors,
            out object? normalizedValue)
        {
            var name = (string)parameter["name"];
            var type = (string)parameter["type"];
            var nullable = (bool)parameter["nullable"];
            normalizedValue = null;

            if (value.ValueKind == JsonValueKind.Null)
            {
                if (!nullable)
                {
                    errors.Add($"Argument '{name}' cannot be null.");
                    return false;
                }

                return true;
            }

            switch (type)
            {
                case "integer":
                    // TryGetInt32 fails both for fractions such as 2.5 and for whole numbers
                    // outside the Int32 range. Both cases get the same integer error.
                    if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var intValue))
                    {
                        errors.Add($"Argument '{name}' must be an integer.");
                        return false;
                    }

                    // The value is assigned before the range check, but a false return keeps
                    // ValidateFunctionJson from storing it.
                    normalizedValue = intValue;
                    return ValidateNumberRange(name, intValue, parameter, errors);
                case "number":
                    if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var doubleValue))
                    {
                        errors.Add($"Argument '{name}' must be a number.");
                        return false;
                    }

                    normalizedValue = doubleValue;
                    return ValidateNumberRange(name, doubleValue, parameter, errors);
                case "boolean":
                    if (value.ValueKind != JsonValueKind.True && value.ValueKind != JsonValueKind.False)
                    {
                        errors.Add($"Argument '{name}' must be a boolean.");
                        return false;
                    }

                    normalizedValue = value.GetBoolean();
                    return true;
                default:
                    if (value.ValueKind != JsonValueKind.String)
                    {
                        errors.Add($"Argument '{name}' must be a string.");
                        return false;
                    }

                    // The color check is the only format rule applied to strings. A color must be
                    // # followed by exactly six hex digits.
                    normalizedValue = value.GetString() ?? string.Empty;
                    if (type == "color" && !IsHexColor((string)normalizedValue))
                    {
                        errors.Add($"Argument '{name}' must be an HTML color #RRGGBB, such as #0000FF for blue.");
                        return false;
                    }

                    return true;
            }
        }

        /// <summary>
        /// Checks the optional minimum and maximum schema keys independently and reports each one
        /// it breaks. Integers come in here widened to double. For example, with minimum 0 and
        /// maximum 100, 150 adds one maximum error and returns false, while 100 passes because the
        /// bounds are inclusive.
        /// </summary>
        private static bool ValidateNumberRange(
            string name,
            double value,
            Dictionary<string, object> parameter,
            ICollection<string> errors)
        {
            var isValid = true;
            if (parameter.TryGetValue("minimum", out var minimumValue) &&
                value < Convert.ToDouble(minimumValue, CultureInfo.InvariantCulture))
            {
                errors.Add($"Argument '{name}' must be greater than or equal to {minimumValue}.");
                isValid = false;
            }

            if (parameter.TryGetValue("maximum", out var maximumValue) &&
                value > Convert.ToDouble(maximumValue, CultureInfo.InvariantCulture))
            {
                errors.Add($"Argument '{name}' must be less than or equal to {maximumValue}.");
                isValid = false;
            }

            return isValid;
        }

        /// <summary>
        /// Checks the arguments against the currently loaded project. Only string values of
        /// objectId and name are looked up, and the errors are yielded lazily, so they are produced
        /// when the caller's AddRange enumerates them.
        /// </summary>
        private static IEnumerable<string> ValidateProjectReferences(
            CommandInfoModel command,
            IReadOnlyDictionary<string, object?> arguments)
        {
            if (arguments.TryGetValue("objectId", out var objectIdValue) &&
                objectIdValue is string objectId &&
                TryGetProjectObjectError(command, objectId, out var objectIdError))
            {
                yield return objectIdError;
            }

            if (arguments.TryGetValue("name", out var nameValue) &&
                nameValue is string targetName &&
                !LogicComponentTargetExists(command, targetName))
            {
                // Script targets are matched by ordinal comparison, so 'door' does not match
                // 'Door'. The message points to the lookup tool for the exact name.
                yield return $"Logic Component '{targetName}' was not found with exact casing for function '{AiFunctionReferenceTools.GetFunctionName(command)}'. Names are case sensitive. Use Project_FindEntities to retrieve the canonical Logic Component Name.";
            }
        }

        /// <summary>
        /// Holds rules that span several arguments and that per-parameter schema checks cannot
        /// express. At present there is one rule, for Light commands.
        /// </summary>
        private static IEnumerable<string> ValidateFunctionSemantics(
            CommandInfoModel command,
            IReadOnlyDictionary<string, object?> arguments)
        {
            // A null or absent repeatCount stops this check. Convert.ToInt32(null) gives 0, which
            // fails the greater-than-zero test. For example, repeatCount 3 with repeatInterval 0.5
            // yields the error, while repeatCount 0 with repeatInterval 0.5 passes.
            if (command.CommandType == CommandType.Light &&
                arguments.TryGetValue("repeatCount", out var repeatCountValue) &&
                Convert.ToInt32(repeatCountValue, CultureInfo.InvariantCulture) > 0 &&
                arguments.TryGetValue("repeatInterval", out var repeatIntervalValue) &&
                Convert.ToDouble(repeatIntervalValue, CultureInfo.InvariantCulture) < 1)
            {
                yield return "Argument 'repeatInterval' must be at least 1 second when 'repeatCount' is greater than 0.";
            }
        }

        /// <summary>
        /// Returns true along with a message when objectId cannot be used by this command. The
        /// checks run in this order: the id exists with exact casing, the object's ResourceType is
        /// among the command's ResourceTypes, and for smart objects the object's type is accepted
        /// by some schema row sharing this function name.
        /// </summary>
        private static bool TryGetProjectObjectError(
            CommandInfoModel command,
            string objectId,
            out string error)
        {
            // The match is ordinal, so an id that differs only in case counts as not found.
            var item = RoomDirector.Instance.ObjectCollection.FirstOrDefault(item =>
                string.Equals(item.Id, objectId, StringComparison.Ordinal));
            if (item == null)
            {
                error = $"ObjectId '{objectId}' was not found with exact casing. ObjectIds are case sensitive. Use Project_FindEntities to retrieve the canonical ObjectId.";
                return true;
            }

            if (!command.ResourceTypes.Contains(item.ResourceType))
            {
                error = $"ObjectId '{objectId}' has type '{item.ResourceType}', which is not compatible with function '{AiFunctionReferenceTools.GetFunctionName(command)}'.";
                return true;
            }

            // playScene names the Hue and the DMX scene rows; the target's type picks the row.
            if (item is ExternalObjectModel externalItem &&
                command.ExternalObjectTypes.Length > 0 &&
                !CommandInfoHelper.CommandInfoList.Values.Any(row => row.ExternalObjectTypes.Contains(externalItem.ObjectType) &&
                    AiFunctionReferenceTools.GetFunctionName(row) == AiFunctionReferenceTools.GetFunctionName(command)))
            {
                error = $"ObjectId '{objectId}' has smart object type '{externalItem.ObjectType}', which is not compatible with function '{AiFunctionReferenceTools.GetFunctionName(command)}'.";
                return true;
            }

            error = null;
            return false;
        }

        /// <summary>
        /// Collects the Operation, Lock and Switch collections that the command's ResourceTypes
        /// name, then looks for an exact ordinal name match. If the command lists none of the
        /// three, the sequence stays empty and every name counts as missing.
        /// </summary>
        private static bool LogicComponentTargetExists(CommandInfoModel command, string name)
        {
            var logicComponentViewModel = RoomDirector.Instance.LogicComponentViewModel;
            IEnumerable<LogicComponentModel> logicComponents = Array.Empty<LogicComponentModel>();
            if (command.ResourceTypes.Contains(ResourceType.LogicComponentOperation))
            {
                logicComponents = logicComponents.Concat(logicComponentViewModel.OperationCollection);
            }
            if (command.ResourceTypes.Contains(ResourceType.LogicComponentLock))
            {
                logicComponents = logicComponents.Concat(logicComponentViewModel.LockCollection);
            }
            if (command.ResourceTypes.Contains(ResourceType.LogicComponentSwitch))
            {
                logicComponents = logicComponents.Concat(logicComponentViewModel.SwitchCollection);
            }

            return logicComponents.Any(item => string.Equals(item.Name, name, StringComparison.Ordinal));
        }

        /// <summary>
        /// Writes one normalized argument as script text. Null becomes the literal null. Numbers
        /// use invariant culture so the decimal separator is always a dot.
        /// </summary>
        private static string FormatJavascriptArgument(string type, object value)
        {
            if (value == null)
            {
                return "null";
            }

            // Numbers keep at most three decimals, so 2.5 becomes 2.5, 1.23456 becomes 1.235 and
            // 100.0 becomes 100. A color that fails the hex check falls through and is quoted as a
            // plain string.
            return type switch
            {
                "integer" => Convert.ToInt32(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
                "number" => Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("0.###", CultureInfo.InvariantCulture),
                "boolean" => ((bool)value).ToString().ToLowerInvariant(),
                "color" when value is string colorValue && IsHexColor(colorValue) => "0x" + colorValue.Trim().Substring(1),
                _ => QuoteJavascriptString(value.ToString() ?? string.Empty)
            };
        }

        /// <summary>The schemas' documented defaults of the optional (PlayLightPattern) arguments; the script function takes no null there.</summary>
        private static object? OmittedArgumentDefault(string name) => name switch
        {
            "masterIntensity" => 100d,
            "speedFactor" => 1d,
            _ => null
        };

        /// <summary>
        /// The backslash is escaped before the quote. Escaping in the other order would double the
        /// backslash that was just added for the quote. For example, O'Brien becomes 'O\'Brien'.
        /// </summary>
        private static string QuoteJavascriptString(string value)
        {
            return $"'{value.Replace("\\", "\\\\").Replace("'", "\\'")}'";
        }

        /// <summary>The Function schemas' HTML color, #RRGGBB; scripts write it as 0xRRGGBB (ScriptModel).</summary>
        private static bool IsHexColor(string value, string prefix = "#")
        {
            // Blank or null input is rejected up front, so Trim and Substring below always have
            // text to work on.
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // The prefix comparison ignores case, so 0X also matches when the prefix is 0x. The
            // total length must be the prefix length plus six: 7 for #0000FF and 8 for 0x0000FF.
            var candidate = value.Trim();
            return candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                   candidate.Length == prefix.Length + 6 &&
                   candidate.Substring(prefix.Length).All(Uri.IsHexDigit);
        }

        /// <summary>A script's color, 0xRRGGBB (Helper.ToHexNoAlpha), as the Function schemas' #RRGGBB.</summary>
        internal static string ToHtmlColor(string scriptColor) => "#" + scriptColor.Trim().Substring(2);

        /// <summary>
        /// Accepts exactly one call of the form name(args), with an optional leading = and trailing
        /// ; that are stripped first. Errors are returned in the result instead of being thrown,
        /// and FunctionName stays null when the shape check fails.
        /// </summary>
        private static JavascriptParseResult ParseJavascriptFunctionCall(string javascript)
        {
            var result = new JavascriptParseResult();
            var value = (javascript ?? string.Empty).Trim();
            if (value.StartsWith("="))
            {
                value = value.Substring(1).Trim();
            }

            if (value.EndsWith(";"))
            {
                value = value.Substring(0, value.Length - 1).Trim();
            }

            var openIndex = value.IndexOf('(');
            var closeIndex = value.LastIndexOf(')');
            // The first ( must come after at least one character, and the last ) must end the
            // text. Input such as setActive('a') extra, or text with no parentheses, is rejected
            // here.
            if (openIndex <= 0 || closeIndex <= openIndex || closeIndex != value.Length - 1)
            {
                result.Errors.Add("Javascript must be one supported function call, for example setActive('DoorOutput', 0).");
                return result;
            }

            // For =setActive('DoorOutput', 0); the name is setActive and argsText is 'DoorOutput',
            // 0.
            result.FunctionName = value.Substring(0, openIndex).Trim();
            if (string.IsNullOrWhiteSpace(result.FunctionName) ||
                !result.FunctionName.All(character => char.IsLetterOrDigit(character) || character == '_'))
            {
                result.Errors.Add("Function name is invalid.");
                return result;
            }

            var argsText = value.Substring(openIndex + 1, closeIndex - openIndex - 1);
            result.Arguments.AddRange(SplitJavascriptArguments(argsText, result.Errors));
            return result;
        }

        /// <summary>
        /// Splits on commas that fall outside quotes. The quotes stay in each piece, so
        /// ParseJavascriptString can later tell strings apart from bare values. A backslash inside
        /// a quoted string protects the next character from ending the quote.
        /// </summary>
        private static IEnumerable<string> SplitJavascriptArguments(string argsText, ICollection<string> errors)
        {
            var arguments = new List<string>();
            var current = new StringBuilder();
            char? quote = null;
            var escaping = false;
            foreach (var character in argsText)
            {
                // Inside a string every character is kept. An escaped quote such as \' does not
                // close the string, and a comma there is not a separator.
                if (quote != null)
                {
                    current.Append(character);
                    if (escaping)
                    {
                        escaping = false;
                    }
                    else if (character == '\\')
                    {
                        escaping = true;
                    }
                    else if (character == quote.Value)
                    {
                        quote = null;
                    }

                    continue;
                }

                if (character == '\'' || character == '"')
                {
                    quote = character;
                    current.Append(character);
                    continue;
                }

                // Pieces are trimmed, so 'a' ,  5 gives two arguments, 'a' and 5.
                if (character == ',')
                {
                    arguments.Add(current.ToString().Trim());
                    current.Clear();
                    continue;
                }

                current.Append(character);
            }

            if (quote != null)
            {
                errors.Add("Javascript argument string is not closed.");
            }

            // An empty argument list such as f() gives no arguments. A trailing comma, as in a,,
            // keeps a final empty piece, which then fails conversion.
            if (current.Length > 0 || !string.IsNullOrWhiteSpace(argsText))
            {
                arguments.Add(current.ToString().Trim());
            }

            return arguments;
        }

        /// <summary>
        /// Converts one raw script argument into the value the JSON form stores. Failures are
        /// recorded in errors and null is returned, so the caller can keep going and report every
        /// argument. A null literal is matched case-insensitively and gives null even when it is
        /// not allowed, with an error added.
        /// </summary>
        private static object? ConvertJavascriptValue(
            string rawValue,
            Dictionary<string, object> parameter,
            ICollection<string> errors)
        {
            var name = (string)parameter["name"];
            var type = (string)parameter["type"];
            var nullable = (bool)parameter["nullable"];
            var value = rawValue.Trim();
            if (string.Equals(value, "null", StringComparison.OrdinalIgnoreCase))
            {
                if (!nullable)
                {
                    errors.Add($"Argument '{name}' cannot be null.");
                }

                return null;
            }

            try
            {
                // Integers must be plain decimal text, so 1.5 or 0x10 throws FormatException and a
                // value beyond Int32 throws OverflowException. A color is converted only when
                // written as 0xRRGGBB; any other form is read as a quoted string.
                object? convertedValue = type switch
                {
                    "integer" => int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture),
                    "number" => double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture),
                    "boolean" => ParseJavascriptBoolean(value),
                    "color" when IsHexColor(value, "0x") => ToHtmlColor(value),
                    _ => ParseJavascriptString(value)
                };
                // The range errors are added but the value is still returned, so
                // normalizedFunction shows what the script held while valid stays false.
                if (convertedValue is int intValue)
                {
                    ValidateNumberRange(name, intValue, parameter, errors);
                }
                if (convertedValue is double doubleValue)
                {
                    ValidateNumberRange(name, doubleValue, parameter, errors);
                }

                return convertedValue;
            }
            catch (Exception ex) when (ex is FormatException or OverflowException)
            {
                errors.Add($"Argument '{name}' has invalid value '{rawValue}' for type '{type}'.");
                return null;
            }
        }

        /// <summary>
        /// Accepts true or false in any letter case. Anything else throws the FormatException that
        /// ConvertJavascriptValue turns into an argument error.
        /// </summary>
        private static bool ParseJavascriptBoolean(string value)
        {
            return value.ToLowerInvariant() switch
            {
                "true" => true,
                "false" => false,
                _ => throw new FormatException()
            };
        }

        /// <summary>
        /// The text has to be wrapped in matching single or double quotes. Mixed quotes such as 'a"
        /// and a lone quote character are rejected. The known escapes \', \" and \\ are then
        /// undone, so 'O\'Brien' gives O'Brien.
        /// </summary>
        private static string ParseJavascriptString(string value)
        {
            if (value.Length < 2 ||
                (!value.StartsWith("'") || !value.EndsWith("'")) &&
                (!value.StartsWith("\"") || !value.EndsWith("\"")))
            {
                throw new FormatException();
            }

            return value.Substring(1, value.Length - 2)
                .Replace("\\'", "'")
                .Replace("\\\"", "\"")
                .Replace("\\\\", "\\");
        }

        /// <summary>
        /// Result of ValidateFunctionJson. Parameters is filled only once the function and its
        /// arguments object are known, and it stays empty otherwise. NormalizedFunction is null
        /// until the same point.
        /// </summary>
        private sealed class ValidationResult
        {
            public List<string> Errors { get; } = new List<string>();
            public List<Dictionary<string, object>> Parameters { get; set; } = new List<Dictionary<string, object>>();
            public Dictionary<string, object> NormalizedFunction { get; set; }
        }

        /// <summary>
        /// Result of ParseJavascriptFunctionCall. Arguments holds the raw trimmed pieces, quotes
        /// included, in call order.
        /// </summary>
        private sealed class JavascriptParseResult
        {
            public string FunctionName { get; set; }
            public List<string> Arguments { get; } = new List<string>();
            public List<string> Errors { get; } = new List<string>();
        }
    }
}
