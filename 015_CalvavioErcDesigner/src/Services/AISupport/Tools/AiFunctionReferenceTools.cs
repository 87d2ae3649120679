/*
 * Builds JSON Schema descriptions of callable Functions for an AI assistant, drawing on the
 * command catalog in CommandInfoHelper.CommandInfoList. GetFunctionSchemas takes a batch of
 * requested names, runs each through GetFunctionSchema and keys the results by each schema's
 * function constant. GetFunctionSchema resolves a name to a command through GetCommand and the
 * alias rules. It then builds an ordered parameter list with GetFunctionParameters and turns each
 * entry into a schema property with a description, a required list and one example. Parameters
 * travel as loosely typed dictionaries whose keys are written by Parameter and
 * GetFunctionParameters and read back by casts in the schema and example builders, so the writers
 * and readers must agree on those keys.
 */
using System.Text.Json;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcBasicsUi.Helpers;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;

namespace Calvavio.ErcDesigner.Services.AISupport.Tools;

internal static class AiFunctionReferenceTools
{
	/// <summary>
	/// Compact output with no indentation. The batch result and the not_found message use these
	/// options; a found schema is serialized by AiJsonSchemaHelper.Serialize instead.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

	/// <summary>
	/// Returns one JSON object that maps each resolved function name to its schema, or to a
	/// not_found object. Blank and whitespace-only names are dropped. Duplicates are removed
	/// ignoring case, but before trimming, so two spellings that resolve to the same function still
	/// collapse later through the dictionary key.
	/// </summary>
	public static string GetFunctionSchemas(IEnumerable<string> functionNames)
	{
		// Case-insensitive keys mean that names resolving to the same function share one entry,
		// and the last one written wins.
		var result = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
		var requestedNames = functionNames
			.Where(item => !string.IsNullOrWhiteSpace(item))
			.Distinct(StringComparer.OrdinalIgnoreCase);

		foreach (var functionName in requestedNames)
		{
			var normalizedName = functionName.Trim();
			// Each schema is produced as a string and parsed back so it can be read as a
			// JsonElement. The document is disposed at the end of each iteration.
			using var document = JsonDocument.Parse(
				GetFunctionSchema(normalizedName)
			);

			var schema = document.RootElement;
			// The key is the canonical name taken from properties.function.const. For example, a
			// request for "Pulse Train" resolves to a pulse command and is keyed "pulseTrain". A
			// not_found object has no properties, so it falls back to the trimmed requested name.
			var resultKey = schema.TryGetProperty("properties", out var properties) &&
				properties.TryGetProperty("function", out var function) &&
				function.TryGetProperty("const", out var functionConstant) &&
				functionConstant.ValueKind == JsonValueKind.String
					? functionConstant.GetString()!
					: normalizedName;

			// Clone detaches the element from the document, which is disposed when this iteration
			// ends; without it the stored element would be unusable at serialization time.
			result[resultKey] = schema.Clone();
		}

		return JsonSerializer.Serialize(result, JsonOptions);
	}

	/// <summary>
	/// Produces the schema for a single Function, or a not_found status object when no command
	/// matches the name.
	/// </summary>
	public static string GetFunctionSchema(string functionName)
	{
		// A null name stays null here. GetCommand and CompactFunctionName accept it and treat it
		// as matching nothing meaningful.
		var normalizedName = functionName?.Trim();
		var command = GetCommand(normalizedName);
		if (command is null)
		{
			// Points the caller to the reference tools that list valid function names, so the
			// assistant can recover from a wrong name.
			return JsonSerializer.Serialize(new
			{
				status = "not_found",
				functionName = normalizedName,
				message =
					$"Function '{normalizedName}' was not found. " +
					"Use Reference_GetObjectTypeDefinitions or " +
					"Reference_GetLogicComponentSchema to retrieve applicable function names.",
			}, JsonOptions);
		}

		// Parameters come back already numbered by position. ToDictionary throws on a duplicate
		// key, so every parameter name within one command must be unique.
		var parameters = GetFunctionParameters(command);
		var propertyMap = parameters.ToDictionary(
			parameter => (string)parameter["name"],
			parameter => CreateParameterSchema(parameter),
			StringComparer.Ordinal
		);

		// Parameter defaults required to true, and only masterIntensity and speedFactor opt out.
		// Nullable parameters such as rgbColor stay required: they must be present but may be
		// null.
		var requiredParameters = parameters
			.Where(parameter => (bool)parameter["required"])
			.Select(parameter => (string)parameter["name"])
			.ToArray();

		// The canonical name becomes the const of the "function" property, so a model must send
		// exactly this literal, not an alias.
		var functionLiteral = GetFunctionName(command);
		var argumentsTitle = $"{command.CommandDisplayName} Function";
		var schemaDescription = GetSchemaDescription(command);

		// The top-level object requires both "function" and "arguments". The arguments object
		// carries the per-parameter properties and their required list.
		var schema = AiJsonSchemaHelper.ObjectSchema(
			argumentsTitle,
			schemaDescription,
			new Dictionary<string, object?>
			{
				["function"] = AiJsonSchemaHelper.Property(
					"Function",
					"string",
					"ERC Function name.",
					constant: functionLiteral
				),
				["arguments"] = AiJsonSchemaHelper.ObjectSchema(
					"Arguments",
					"Named arguments for this Function.",
					propertyMap,
					requiredParameters
				),
			},
			["function", "arguments"]
		);

		// The schema object supports indexer assignment, so the dialect marker and examples are
		// added after construction.
		schema["$schema"] = "https://json-schema.org/draft/2020-12/schema";
		// Exactly one example is emitted, built from the same ordered parameter list as the
		// properties.
		schema["examples"] = new object?[] { CreateExample(functionLiteral, parameters) };
		return AiJsonSchemaHelper.Serialize(schema);
	}

	/// <summary>
	/// Returns the first command, in CommandInfoList.Values order, that is not CommandType.None and
	/// has an alias matching the name. A match is either exact after trimming, ignoring case, or
	/// equal once all whitespace is stripped from both sides. For example, "Switch On" compacts to
	/// "SwitchOn", which matches the alias "switchOn" ignoring case.
	/// </summary>
	internal static CommandInfoModel? GetCommand(string functionName)
	{
		var normalizedName = functionName?.Trim();
		var compactName = CompactFunctionName(normalizedName);

		return CommandInfoHelper.CommandInfoList.Values
			.FirstOrDefault(item => item.CommandType != CommandType.None &&
				GetFunctionAliases(item).Any(alias =>
					string.Equals(alias, normalizedName, StringComparison.OrdinalIgnoreCase) ||
					string.Equals(CompactFunctionName(alias), compactName, StringComparison.OrdinalIgnoreCase)));
	}

	/// <summary>
	/// Builds the ordered argument list: the target, then startTimeSecs, then the type-specific
	/// arguments. The list order defines the JavaScript argument positions.
	/// </summary>
	internal static List<Dictionary<string, object?>> GetFunctionParameters(CommandInfoModel command)
	{
		var targetTypes = GetTargetTypes(command);
		var parameters = new List<Dictionary<string, object?>>();

		// Reading an object's state takes only the target object and no start time or other
		// arguments.
		if (command.CommandType == CommandType.GetObjectState)
		{
			parameters.Add(Parameter(
				"objectId",
				"Object ID",
				"objectId",
				"Object whose state value is returned.",
				referenceTool: "Project_GetObjects",
				targetTypes: targetTypes));
		}
		else
		{
			// Operations, Locks and Switches are addressed by Logic Component name, not by
			// ObjectId. Their first argument is therefore called "name", and its type label maps
			// to a JSON string.
			var usesLogicComponentName = command.ResourceTypes.Any(type =>
				type is ResourceType.LogicComponentOperation or ResourceType.LogicComponentLock or ResourceType.LogicComponentSwitch);

			// Type labels such as "objectId" and "logicComponentName" are descriptive only;
			// GetJsonType turns both into "string".
			parameters.Add(Parameter(
				usesLogicComponentName ? "name" : "objectId",
				usesLogicComponentName ? "Logic Component Name" : "Object ID",
				usesLogicComponentName ? "logicComponentName" : "objectId",
				usesLogicComponentName
					? "Name of the Logic Component that this Function operates on."
					: "ObjectId of the Object that this Function operates on.",
				referenceTool: usesLogicComponentName ? "Project_GetLogicComponents" : "Project_GetObjects",
				targetTypes: targetTypes));

			// Every command except GetObjectState gets startTimeSecs as its second argument, with
			// a minimum of 0.
			parameters.Add(Parameter(
				"startTimeSecs",
				"Start time (seconds)",
				"number",
				"Delay before this Function is executed. In an Effect Sequence this is the start time on the " +
				"timeline. In a script this is relative to the moment the Function call is made. Effects with " +
				"the same startTimeSecs start at the same time. When the user asks for actions to happen " +
				"first, then, next or after each other, use increasing startTimeSecs. Use this parameter for " +
				"simple delayed actions instead of script timers.",
				minimum: 0,
				unit: "seconds"));

			parameters.AddRange(GetSpecificParameters(command.CommandType));
		}

		// Positions are written only after all parameters are added. CreateParameterSchema reads
		// "position" without a TryGetValue check, so it must run afterwards. For setLight the
		// positions are objectId 0, startTimeSecs 1, rgbColor 2, temperature 3 and intensity 4.
		for (var index = 0; index < parameters.Count; index++)
		{
			parameters[index]["position"] = index;
		}

		return parameters;
	}

	/// <summary>
	/// Joins description fragments in a fixed order: description, unit, reference tool, target
	/// types, then position. The "title", "type", "nullable" and "position" keys are cast directly
	/// and must exist.
	/// </summary>
	private static object CreateParameterSchema(Dictionary<string, object?> parameter)
	{
		var type = GetJsonType((string)parameter["type"]);
		var descriptionParts = new List<string>();

		if (parameter.TryGetValue("description", out var description))
		{
			descriptionParts.Add((string)description!);
		}

		if (parameter.TryGetValue("unit", out var unit))
		{
			descriptionParts.Add($"Unit: {unit}.");
		}

		if (parameter.TryGetValue("referenceTool", out var referenceTool))
		{
			descriptionParts.Add($"Use {referenceTool} to retrieve valid values.");
		}

		if (parameter.TryGetValue("targetTypes", out var targetTypes))
		{
			// targetTypes is stored as string[] by Parameter, which is why this cast holds.
			descriptionParts.Add("Valid target types: " + string.Join(", ", (string[])targetTypes!) + ".");
		}

		// For example, an rgbColor parameter ends its description with "JavaScript parameter
		// position: 2."
		descriptionParts.Add($"JavaScript parameter position: {parameter["position"]}.");

		return AiJsonSchemaHelper.Property(
			(string)parameter["title"],
			type,
			string.Join(" ", descriptionParts),
			minimum: parameter.TryGetValue("minimum", out var minimum)
				? Convert.ToDouble(minimum)
				: null,
			maximum: parameter.TryGetValue("maximum", out var maximum)
				? Convert.ToDouble(maximum)
				: null,
			nullable: (bool)parameter["nullable"]);
	}

	/// <summary>
	/// Domain labels such as "color", "mediaFile", "patternFile" and "imageFile" have no JSON
	/// counterpart and collapse to "string".
	/// </summary>
	private static string GetJsonType(string type) =>
		type switch
		{
			"integer" => "integer",
			"number" => "number",
			"boolean" => "boolean",
			_ => "string",
		};

	/// <summary>
	/// Schema description order: the action sentence, the valid target types, a state note for
	/// GetObjectState, then any notes from GetNotes.
	/// </summary>
	private static string GetSchemaDescription(CommandInfoModel command)
	{
		var descriptions = new List<string>
		{
			GetDescription(command.CommandType),
			$"Valid target types: {string.Join(", ", GetTargetTypes(command))}.",
		};

		if (command.CommandType == CommandType.GetObjectState)
		{
			descriptions.Add("Returns the current state value; its concrete type is defined by Reference_GetObjectTypeDefinitions.");
		}

		descriptions.AddRange(GetNotes(command.CommandType));
		return string.Join(" ", descriptions);
	}

	/// <summary>
	/// Builds one example call from the parameter list, with keys following the order of the list.
	/// </summary>
	private static object CreateExample(
		string function,
		IEnumerable<Dictionary<string, object?>> parameters)
	{
		var arguments = parameters.ToDictionary(
			parameter => (string)parameter["name"],
			CreateExampleValue,
			StringComparer.Ordinal);

		return new
		{
			function,
			arguments,
		};
	}

	/// <summary>
	/// Picks a placeholder for each argument. Nullable parameters yield null before any type check,
	/// so rgbColor, temperature, intensity and volume appear as null.
	/// </summary>
	private static object? CreateExampleValue(Dictionary<string, object?> parameter)
	{
		var name = (string)parameter["name"];
		if ((bool)parameter["nullable"])
		{
			return null;
		}

		// Numbers use their minimum when one is set, otherwise 0. For example, speedFactor gives
		// 0.5, while startTimeSecs and durationSecs give 0. String placeholders depend on the
		// argument name.
		return (string)parameter["type"] switch
		{
			"integer" => 0,
			"number" => parameter.TryGetValue("minimum", out var minimum)
				? Convert.ToDouble(minimum)
				: 0,
			"boolean" => false,
			_ when name == "objectId" => "ObjectId",
			_ when name == "name" => "Logic Component Name",
			_ => "value",
		};
	}

	/// <summary>
	/// Type-specific arguments that follow startTimeSecs. Pairs of command types share a list, and
	/// any type not listed adds nothing beyond the target and start time.
	/// </summary>
	private static IEnumerable<Dictionary<string, object?>> GetSpecificParameters(CommandType commandType) =>
		commandType switch
		{
			CommandType.SetVariableValue => new[]
			{
				Parameter("value", "Value", "string",
					"Value stored in the Variable.")
			},
			CommandType.SetIntegerOutputValue or CommandType.SetValue => new[]
			{
				Parameter("intValue", "Value", "integer",
					"Integer value assigned to the Output.")
			},
			CommandType.ActivateOutputForDuration or CommandType.Pulse => new[]
			{
				Parameter("durationSecs", "Duration (seconds)", "number",
					minimum: 0, unit: "seconds")
			},
			CommandType.PulseBinaryOutput or CommandType.PulseOutputRepeating => new[]
			{
				Parameter("durationSecs", "Pulse duration (seconds)", "number",
					minimum: 0, unit: "seconds"),
				Parameter("repeatIntervalSecs", "Repeat interval (seconds)", "number",
					minimum: 0, unit: "seconds")
			},
			CommandType.SetLightState or CommandType.SetValues => new[]
			{
				Parameter("rgbColor", "RGB color", "color",
					"HTML color value for the Light, such as #0000FF for blue. Null means the color is not changed.",
					nullable: true),
				Parameter("temperature", "Color temperature", "number",
					"Color temperature percentage: 0 is warm white (WW) and 100 is cold white (CW). " +
					"This is not a Kelvin value. Null means the color temperature is not changed.",
					minimum: 0, maximum: 100, unit: "percent", nullable: true),
				Parameter("intensity", "Intensity", "number",
					"Light brightness as a percentage. Clear, off, switch off, turn off and inactive mean " +
					"intensity 0. On, switch on, turn on and active mean intensity 100 unless another " +
					"brightness is specified.",
					minimum: 0, maximum: 100, unit: "percent", nullable: true)
			},
			CommandType.FadeLight or CommandType.Fade => new[]
			{
				Parameter("rgbColor", "RGB color", "color",
					"Target HTML color value for the Light, such as #0000FF for blue. Null means the color is not changed. " +
					"Transition Light has no from/start color argument.",
					nullable: true),
				Parameter("temperature", "Color temperature", "number",
					"Target color temperature percentage: 0 is warm white (WW) and 100 is cold white (CW). " +
					"This is not a Kelvin value. Null means the color temperature is not changed. " +
					"Transition Light has no from/start temperature argument.",
					minimum: 0, maximum: 100, unit: "percent", nullable: true),
				Parameter("intensity", "Intensity", "number",
					"Target light brightness as a percentage. Fade brightness means transition to this intensity over durationSecs. " +
					"Transition Light has no from/start intensity argument. Clear, off, switch off, turn off and inactive mean " +
					"intensity 0. On, switch on, turn on and active mean intensity 100 unless another " +
					"brightness is specified.",
					minimum: 0, maximum: 100, unit: "percent", nullable: true),
				Parameter("durationSecs", "Transition duration (seconds)", "number",
					minimum: 0, unit: "seconds")
			},
			CommandType.PlayLightPattern => new[]
			{
				Parameter("patternFile", "Pattern file", "patternFile",
					"Use Project_GetMediaFiles with media type Pattern to retrieve valid Light Pattern files.",
					referenceTool: "Project_GetMediaFiles"),
				Parameter("loop", "Loop", "boolean"),
				Parameter("masterIntensity", "Master intensity", "number",
					"Scales the Pattern brightness without changing the Pattern file. Defaults to 100 percent.",
					required: false,
					minimum: 0,
					maximum: 100,
					unit: "percent"),
				Parameter("speedFactor", "Speed factor", "number",
					"Pattern playback speed. 0.5 is half speed, 1 is normal speed and 2 is double speed. Defaults to 1.",
					required: false,
					minimum: 0.5,
					maximum: 2)
			},
			CommandType.SetActuatorPosition or CommandType.SetRelativeOutput => new[]
			{
				Parameter("percentage", "Percentage", "number",
					minimum: 0, maximum: 100, unit: "percent")
			},
			CommandType.MoveActuatorPosition or CommandType.SetRelativeOutputProp => new[]
			{
				Parameter("percentage", "Percentage", "number",
					minimum: 0, maximum: 100, unit: "percent"),
				Parameter("durationSecs", "Transition duration (seconds)", "number",
					minimum: 0, unit: "seconds")
			},
			CommandType.StartOperation => new[]
			{
				Parameter("repeatCount", "Repeat count", "integer",
					"Number of additional executions after the initial execution. 0 runs once and 1 runs twice. " +
					"Use 100000 for practically endless repetition.",
					minimum: 0),
				Parameter("repeatInterval", "Repeat interval (seconds)", "number",
					"Time between cycle starts. When repeatCount is greater than 0, ERC requires " +
					"at least 1 second. Use the complete Operation cycle duration when it can be " +
					"derived and never choose less than the cycle duration.",
					minimum: 0,
					unit: "seconds")
			},
			CommandType.MediaPlay or CommandType.PlayMedia => new[]
			{
				Parameter("mediaFile", "Media file", "mediaFile",
					"Use Project_GetMediaFiles to retrieve valid media files and durationSecs when available. " +
					"Use known duration to schedule follow-up effects after the media has played unless the user asks for overlap.",
					referenceTool: "Project_GetMediaFiles"),
				Parameter("startPosSecs", "Start position (seconds)", "number",
					minimum: 0, unit: "seconds"),
				Parameter("volume", "Volume", "number",
					minimum: 0, maximum: 100, unit: "percent", nullable: true),
				Parameter("loop", "Loop", "boolean")
			},
			CommandType.MediaStop or CommandType.MediaPause or CommandType.StopMedia or CommandType.FadeVolume => new[]
			{
				Parameter("volume", "Volume", "number",
					minimum: 0, maximum: 100, unit: "percent", nullable: true),
				Parameter("durationSecs", "Duration (seconds)", "number",
					minimum: 0, unit: "seconds")
			},
			CommandType.SetMediaDuckingLevel => new[]
			{
				Parameter("level", "Ducking level", "number",
					minimum: 0, maximum: 100, unit: "percent")
			},
			CommandType.MediaShowImage or CommandType.ShowImage => new[]
			{
				Parameter("mediaFile", "Image file", "imageFile",
					referenceTool: "Project_GetMediaFiles")
			},
			CommandType.MediaShowText or CommandType.ShowText => new[]
			{
				Parameter("text", "Text", "string")
			},
			CommandType.EnableAudioInput or CommandType.SimpleAudioOpenChannel => new[]
			{
				Parameter("audioPlayerChannel", "Audio player channel", "string"),
				Parameter("volume", "Volume", "number",
					minimum: 0, maximum: 100, unit: "percent", nullable: true)
			},
			CommandType.CustomHandler or CommandType.Execute => new[]
			{
				Parameter("customParams", "Custom parameters", "string")
			},
			CommandType.SetHueLightScene or CommandType.PlayScene or CommandType.PlayDmxScene => new[]
			{
				Parameter("scene", "Hue scene", "string")
			},
			_ => Array.Empty<Dictionary<string, object?>>(),
		};

	/// <summary>
	/// Builds one parameter entry. Optional keys are added only when a value is supplied, so
	/// readers must use TryGetValue for description, minimum, maximum, unit, referenceTool and
	/// targetTypes.
	/// </summary>
	private static Dictionary<string, object?> Parameter(
		string name,
		string title,
		string type,
		string? description = null,
		bool required = true,
		bool nullable = false,
		double? minimum = null,
		double? maximum = null,
		string? unit = null,
		string? referenceTool = null,
		string[]? targetTypes = null)
	{
		var parameter = new Dictionary<string, object?>
		{
			["name"] = name,
			["title"] = title,
			["type"] = type,
			["required"] = required,
			["nullable"] = nullable,
		};

		if (description is not null)
		{
			parameter["description"] = description;
		}

		if (minimum.HasValue)
		{
			parameter["minimum"] = minimum.Value;
		}

		if (maximum.HasValue)
		{
			parameter["maximum"] = maximum.Value;
		}

		if (unit is not null)
		{
			parameter["unit"] = unit;
		}

		if (referenceTool is not null)
		{
			parameter["referenceTool"] = referenceTool;
		}

		if (targetTypes is not null)
		{
			parameter["targetTypes"] = targetTypes;
		}

		return parameter;
	}

	/// <summary>
	/// Maps a command to the name a script calls. Types not listed here fall back to
	/// CommandCamelCaseName.
	/// </summary>
	internal static string GetFunctionName(CommandInfoModel command) =>
		command.CommandType switch
		{
			CommandType.StartOperation => "launchOperation",
			CommandType.CancelOperation => "cancelOperation",
			CommandType.LockOperation => "lock",
			CommandType.UnlockOperation => "unlock",
			CommandType.SwitchOnOperation => "switchOn",
			CommandType.SwitchOffOperation => "switchOff",
			CommandType.PulseBinaryOutput or CommandType.PulseOutputRepeating => "pulseTrain",
			CommandType.SetValues => "setLight",
			CommandType.Fade => "transitionLight",
			CommandType.PlayLightPattern => "playPattern",
			CommandType.SetRelativeOutput => "setPercentage",
			CommandType.SetRelativeOutputProp => "transitionPercentage",
			CommandType.SimpleAudioOpenChannel => "enableInput",
			CommandType.SimpleAudioCloseChannel => "disableInput",
			CommandType.PlayScene or CommandType.PlayDmxScene => "playScene",
			_ => command.CommandCamelCaseName,
		};

	/// <summary>
	/// Lazily yields every name that GetCommand accepts for a command: the canonical name, the
	/// display name and, in some cases, extra names.
	/// </summary>
	internal static IEnumerable<string> GetFunctionAliases(CommandInfoModel command)
	{
		yield return GetFunctionName(command);
		yield return command.CommandDisplayName;
		// For the types that have an explicit script name, the camel-case and raw enum names are
		// not accepted as aliases. StartOperation, for example, matches "launchOperation" or its
		// display name, but not "StartOperation" unless that equals the display name.
		if (!HasCanonicalScriptName(command.CommandType))
		{
			yield return command.CommandCamelCaseName;
			yield return command.CommandType.ToString();
		}

		// Switch commands also accept the short words "on" and "off". Because GetCommand takes the
		// first match, the order of the catalog decides which command wins if another one shares
		// such an alias.
		switch (command.CommandType)
		{
			case CommandType.SwitchOnOperation:
				yield return "on";
				break;
			case CommandType.SwitchOffOperation:
				yield return "off";
				break;
		}
	}

	/// <summary>
	/// Removes every whitespace character, so " set  Light " becomes "setLight"; null becomes an
	/// empty string.
	/// </summary>
	private static string CompactFunctionName(string? functionName) =>
		new((functionName ?? string.Empty).Where(character => !char.IsWhiteSpace(character)).ToArray());

	/// <summary>
	/// Lists the same 17 command types that GetFunctionName maps explicitly. Adding a mapping there
	/// without adding it here would keep the raw enum name as an alias.
	/// </summary>
	private static bool HasCanonicalScriptName(CommandType commandType) =>
		commandType is
			CommandType.StartOperation or
			CommandType.CancelOperation or
			CommandType.LockOperation or
			CommandType.UnlockOperation or
			CommandType.SwitchOnOperation or
			CommandType.SwitchOffOperation or
			CommandType.PulseBinaryOutput or
			CommandType.PulseOutputRepeating or
			CommandType.SetValues or
			CommandType.Fade or
			CommandType.PlayLightPattern or
			CommandType.SetRelativeOutput or
			CommandType.SetRelativeOutputProp or
			CommandType.SimpleAudioOpenChannel or
			CommandType.SimpleAudioCloseChannel or
			CommandType.PlayScene or
			CommandType.PlayDmxScene;

	/// <summary>
	/// When ExternalObjectTypes is non-empty it alone defines the targets. Otherwise resource types
	/// are mapped, with four of them renamed to user-facing terms and the rest using their enum
	/// names.
	/// </summary>
	private static string[] GetTargetTypes(CommandInfoModel command)
	{
		if (command.ExternalObjectTypes.Length > 0)
		{
			return command.ExternalObjectTypes.Select(GetSmartObjectTypeName).ToArray();
		}

		return command.ResourceTypes.Select(type => type switch
		{
			ResourceType.InternalObject => "Variable",
			ResourceType.LogicComponentOperation => "Operation",
			ResourceType.LogicComponentLock => "Lock",
			ResourceType.LogicComponentSwitch => "Switch",
			_ => NameHelper.GetEnumName(type),
		}).ToArray();
	}

	private static string GetSmartObjectTypeName(SmartObjectType type) =>
		NameHelper.GetEnumName(type);

	/// <summary>
	/// Gives the one-sentence action summary at the start of the schema description; unlisted types
	/// fall back to their enum name.
	/// </summary>
	private static string GetDescription(CommandType commandType) =>
		commandType switch
		{
			CommandType.GetObjectState => "Returns the current state value of an Object.",
			CommandType.ActivateOutput or CommandType.On => "Sets an Output active.",
			CommandType.DeactivateOutput or CommandType.Off => "Sets an Output inactive.",
			CommandType.SetIntegerOutputValue => "Sets an Output to an integer value.",
			CommandType.SetValue => "Sets an Output or a Variable to an integer value.",
			CommandType.SetVariableValue => "Stores a string value in a Variable.",
			CommandType.ActivateOutputForDuration or CommandType.Pulse => "Activates an Output for a duration.",
			CommandType.PulseBinaryOutput or CommandType.PulseOutputRepeating => "Repeatedly pulses an Output.",
			CommandType.SetLightState or CommandType.SetValues => "Sets the supported Light color, temperature and intensity values.",
			CommandType.FadeLight or CommandType.Fade => "Transitions a Light to the supported color, temperature and intensity values.",
			CommandType.PlayLightPattern => "Plays a Light Pattern on a DMX Light with optional master intensity and playback speed. A non-looping Pattern leaves its final channel values active.",
			CommandType.SetActuatorPosition or CommandType.SetRelativeOutput => "Sets an Actuator to a percentage position.",
			CommandType.MoveActuatorPosition or CommandType.SetRelativeOutputProp => "Moves an Actuator to a percentage position over a duration.",
			CommandType.StartOperation => "Starts an existing Operation and optionally repeats its On Start Effect Sequence. The Operation may currently have an empty On Start Effect Sequence, use a script, or be configured later; only the target's existence is required.",
			CommandType.CancelOperation => "Stops a running Operation and its pending or future Effects. Effects already dispatched are not reversed.",
			CommandType.LockOperation => "Locks a Lock.",
			CommandType.UnlockOperation => "Unlocks a Lock.",
			CommandType.SwitchOnOperation => "Turns a Switch on.",
			CommandType.SwitchOffOperation => "Turns a Switch off.",
			CommandType.MediaPlay or CommandType.PlayMedia => "Starts playing an audio or video file.",
			CommandType.MediaStop or CommandType.StopMedia => "Stops audio or video playback.",
			CommandType.MediaPause or CommandType.FadeVolume => "Changes audio or video volume over a duration.",
			CommandType.SetMediaDuckingLevel => "Sets the audio ducking level.",
			CommandType.MediaShowImage or CommandType.ShowImage => "Displays an image file.",
			CommandType.MediaShowText or CommandType.ShowText => "Displays text.",
			CommandType.MediaShowView => "Shows a custom or time view.",
			CommandType.MediaHideView => "Hides the current view.",
			CommandType.EnableAudioInput or CommandType.SimpleAudioOpenChannel => "Enables an Audio Input.",
			CommandType.DisableAudioInput or CommandType.SimpleAudioCloseChannel => "Disables an Audio Input.",
			CommandType.CustomHandler or CommandType.Execute => "Executes a Custom Handler.",
			CommandType.SetHueLightScene or CommandType.PlayScene => "Activates a Philips Hue scene.",
			CommandType.PlayDmxScene => "Activates a DMX scene.",
			_ => commandType.ToString(),
		};

	/// <summary>
	/// Adds extra guidance sentences to the schema description; most types get none.
	/// </summary>
	private static string[] GetNotes(CommandType commandType) =>
		commandType switch
		{
			CommandType.SetLightState or CommandType.FadeLight or CommandType.SetValues or CommandType.Fade =>
				["Available parameters depend on the target Light subtype. Null means that property is not changed."],
			CommandType.MediaPlay or CommandType.PlayMedia =>
				["The media file must exist in the project and match the target player type."],
			CommandType.PlayLightPattern =>
				["The Pattern file must exist in Project Assets. A Set Light, Transition Light or new Play Pattern command replaces the running Pattern on the target Light."],
			CommandType.GetObjectState =>
				["The concrete return type is defined by Reference_GetObjectTypeDefinitions."],
			CommandType.StartOperation or CommandType.CancelOperation or CommandType.LockOperation or
				CommandType.UnlockOperation or CommandType.SwitchOnOperation or CommandType.SwitchOffOperation =>
				["This Function operates on a Logic Component. The target argument is the Logic Component Name, not an ObjectId."],
			_ => Array.Empty<string>(),
		};
}
