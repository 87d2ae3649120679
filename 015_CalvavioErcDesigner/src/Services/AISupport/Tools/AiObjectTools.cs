/*
 * Answers AI tool queries about the project's room objects and logic components, returning each
 * result as a compact JSON string. Type names supplied by the caller are normalized (whitespace
 * stripped, upper-cased) and resolved against a fixed list of resource types and smart-object
 * subtypes. The resolved type selects a description, a state value shape and the non-internal
 * command functions listed in CommandInfoHelper. Project data is read from RoomDirector.Instance
 * on every call, so results reflect the current collections. An unknown type or id yields an entry
 * with a code and message instead of ending the whole request.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcBasicsUi.Helpers;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.ViewModels;

namespace Calvavio.ErcDesigner.Services.AISupport.Tools;

internal static class AiObjectTools {
	/// <summary>
	/// Plain-text catalog returned unchanged by GetObjectTypeCatalog; it is descriptive only and is
	/// not used to resolve type names.
	/// </summary>
	private const string ObjectTypes =
		@"Input objects:
- Input (simple digital/integer input)
- RFID Reader (reads an RFID tags or cards)
- Sensor (reads an sensor analog value)
- Text Input (a string input value)

Controllable objects:
- Output (a simple controllable digital/integer output)
- Light (a controllable light. The exact capabilities depend on the light subtype, dimmer, RGB etc)
- Position Control (technical alias Actuator; a controllable percentage/position-based output, such as a servo)
- Video Player
- Audio Player
- Image Viewer
- Text Viewer
- Time Viewer (shows the remaining time)
- Audio Input (microphone input)
- Custom Viewer (shows a custom view)
- Custom Handler (executes a custom external function)
- Hue Scene Controller (can show a Philips Hue scenes)
- Variable (stores a game global value)

Controllable Logic Component targets:
- Lock (controlled by Logic Component Name)
- Switch (controlled by Logic Component Name)
- Operation (controlled by Logic Component Name)";

	/// <summary>
	/// Shared serializer options; indentation is turned off so every tool result is a single
	/// compact JSON line.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new() {
		WriteIndented = false
	};

	/// <summary>
	/// Descriptions keyed by display name with ordinal, case-sensitive matching, so keys must equal
	/// the DisplayName produced by TryResolveObjectType exactly.
	/// </summary>
	private static readonly IReadOnlyDictionary<string, string> ObjectTypeDescriptions =
		new Dictionary<string, string>(System.StringComparer.Ordinal) {
			["Input"] = "An Input receives a digital or integer value from the room hardware. The value can represent a state such as a button being pressed, a contact being closed or an enumerated value.\nThe state value is an integer.",
			["RFID Reader"] = "An RFID Reader receives the identifier of an RFID tag or card presented to a connected reader.\nThe returned value is a string which may be present in the tag library. Use Project_GetRfidTags to retrieve the tag values in the library.\nThe state value is the RFID tag or card value as a string, or \"-\" when no tag or card is present on the reader.",
			["Sensor"] = "A Sensor receives an analog value from the room hardware but which is translated to an enumerated value (0,1,2,3 etc.) so the output is an integer value.\nThe state value is an integer.",
			["Text Input"] = "A Text Input receives a string value.\nThe state value is a string.",
			["Output"] = "An Output controls a digital or integer hardware output.\nThe state value is an integer.",
			["Light"] = "A Light controls a lighting output. Its available color, intensity and color-temperature capabilities depend on the configured Light subtype.\nThere is no state value applicable.",
			["Position Control"] = "A Position Control (technical type Actuator) controls a percentage or position-based output. It is distinct from a Light with subtype Position.\nThere is no state value applicable.",
			["Video Player"] = "A Video Player plays video files from the project.\nThere is no state value applicable.",
			["Audio Player"] = "An Audio Player plays audio files from the project.\nThere is no state value applicable.",
			["Image Viewer"] = "An Image Viewer displays image files from the project.\nThere is no state value applicable.",
			["Text Viewer"] = "A Text Viewer displays text.\nThere is no state value applicable.",
			["Time Viewer"] = "A Time Viewer displays the current game time or remaining time.\nThere is no state value applicable.",
			["Audio Input"] = "An Audio Input represents a microphone or other audio input.\nThere is no state value applicable.",
			["Custom Viewer"] = "A Custom Viewer displays a custom view provided by an integration.\nThere is no state value applicable.",
			["Custom Handler"] = "A Custom Handler executes a custom external function provided by an integration.\nThere is no state value applicable.",
			["Hue Scene Controller"] = "A Hue Scene Controller activates Philips Hue scenes configured on the connected Hue bridge.\nThere is no state value applicable.",
			["Variable"] = "A Variable stores a game-global value.\nThe state value is a string."
		};

	public static string GetObjectTypeCatalog() {
		return ObjectTypes;
	}

	/// <summary>
	/// A blank or null objectType means no filter, so every supported object group and every logic
	/// component group is listed.
	/// </summary>
	public static string GetObjects(string? objectType) {
		string? resolvedTargetType = null;
		// Validation runs only for a non-blank type; on success resolvedTargetType holds the
		// canonical name, such as LogicComponentOperation for "Trigger".
		if (!string.IsNullOrWhiteSpace(objectType) && !TryResolveTargetType(objectType, out resolvedTargetType)) {
			var invalidTargetType = new {
				code = "invalid_target_type",
				targetType = objectType.Trim(),
				message = $"Target type '{objectType.Trim()}' does not exist. Use Reference_GetObjectTypeCatalog to retrieve the supported object types and Project_GetLogicComponents to retrieve Logic Component types."
			};

			return JsonSerializer.Serialize(invalidTargetType, JsonOptions);
		}

		var results = new List<object>();

		// Object groups are filtered with the raw request text, because ObjectMatchesType does its
		// own normalization and also compares resource and external type names.
		foreach (var group in CreateObjectGroups(objectType)) {
			results.Add(group);
		}

		// Logic component groups receive the resolved name when there is one. For "Trigger" this
		// becomes LogicComponentOperation, which matches operations by target type.
		foreach (var group in CreateLogicComponentGroups(resolvedTargetType ?? objectType)) {
			results.Add(group);
		}

		var output = new {
			results
		};

		return JsonSerializer.Serialize(output, JsonOptions);
	}

	/// <summary>
	/// Returns one JSON entry per requested type: either its definition under the display name, or
	/// an error under the trimmed request text.
	/// </summary>
	public static string GetObjectTypeDefinitions(IEnumerable<string> objectTypes) {
		var definitions = new Dictionary<string, object>(System.StringComparer.Ordinal);
		// Blank entries are dropped and duplicates are removed ignoring case, before trimming. As
		// a result " Input" and "Input" both pass, resolve to the same display name and write the
		// same key twice.
		string[] requestedTypes = objectTypes.Where(item => !string.IsNullOrWhiteSpace(item)).Distinct(System.StringComparer.OrdinalIgnoreCase).ToArray();
		foreach (var requestedType in requestedTypes) {
			var typeName = requestedType.Trim();
			if (!TryResolveObjectType(typeName, out var resolvedType)) {
				definitions[typeName] = new {
					code = "invalid_object_type",
					message = $"Object type '{typeName}' does not exist. Use Reference_GetObjectTypeCatalog to retrieve the supported object types."
				};

				continue;
			}

			// Lists the same functions as GetFunctionNames(ResolvedObjectType): non-internal
			// commands that fit the type, sorted ordinally.
			var availableFunctions = CommandInfoHelper.CommandInfoList.Values
				.Where(function => function.CommandType != CommandType.Internal)
				.Where(function => FunctionAppliesToObjectType(function, resolvedType))
				.Select(AiFunctionReferenceTools.GetFunctionName)
				.OrderBy(functionName => functionName, System.StringComparer.Ordinal)
				.ToArray();

			// The description lookup uses the indexer, so a resolvable display name that is
			// missing from ObjectTypeDescriptions throws KeyNotFoundException.
			definitions[resolvedType.DisplayName] = new {
				description = ObjectTypeDescriptions[resolvedType.DisplayName],
				stateValue = GetStateValueDefinition(resolvedType),
				availableFunctions
			};
		}

		return JsonSerializer.Serialize(definitions, JsonOptions);
	}

	/// <summary>
	/// Returns one JSON entry per requested id: object details under its Id, or a not_found error
	/// under the trimmed id.
	/// </summary>
	public static string GetObjectDetails(IEnumerable<string> objectIds) {
		var details = new Dictionary<string, object>(System.StringComparer.Ordinal);
		// Distinct is applied before trimming, so "A" and " A" both survive. They resolve to the
		// same object, and the second entry overwrites the first.
		string[] requestedObjectIds = objectIds.Where(item => !string.IsNullOrWhiteSpace(item)).Distinct(System.StringComparer.Ordinal).ToArray();
		foreach (var requestedObjectId in requestedObjectIds) {
			var normalizedObjectId = requestedObjectId.Trim();

			// Only objects accepted by IsSupportedProjectObject are searched, and the id must
			// match exactly, including case.
			var objectModel = RoomDirector.Instance.ObjectCollection.FirstOrDefault(obj => IsSupportedProjectObject(obj) && string.Equals(obj.Id, normalizedObjectId, System.StringComparison.Ordinal));
			if (objectModel == null) {
				details[normalizedObjectId] = new {
					code = "not_found",
					message = $"ObjectId '{normalizedObjectId}' was not found. Use Project_GetObjects to search the project ObjectIds."
				};

				continue;
			}

			var objectType = GetObjectTypeName(objectModel);
			// The display type name is resolved again to pick the state value shape and functions.
			// A name outside the fixed list gives null, which leads to the placeholder state value
			// and an empty function list below.
			var resolvedType = ResolveObjectTypeFromDisplayName(objectType);
			var detail = new Dictionary<string, object?> {
				["objectType"] = objectType,
				["placement"] = AiOrganizationTools.Placement(objectModel),
				["stateValue"] = resolvedType == null ? new {
					available = false,
					type = "none",
					description = "No state value information is available for this Object type."
				} : GetStateValueDefinition(resolvedType),
				["functions"] = resolvedType == null ? System.Array.Empty<string>() : GetFunctionNames(resolvedType)
			};

			// Type-specific fields are added on top of the common ones; these checks are
			// independent, so a model matching several patterns gets every applicable field.
			if (objectModel is LightModel light) {
				detail["lightType"] = NameHelper.GetEnumName(light.LightType);
				detail["isDmxLightGroup"] = light.IsDmxGroup;
			}

			if (objectModel is InputModel input) {
				detail["inverted"] = input.Invert;
			}

			if (objectModel is OutputModel output) {
				detail["inverted"] = output.Invert;
			}

			// Inputs and outputs also carry the lock references that AiLockIoKnowledge reports for
			// their Id.
			if (objectModel is InputModel or OutputModel) {
				detail["lockReferences"] = AiLockIoKnowledge.References(objectModel.Id);
			}

			// Keyed by the model's Id, which equals normalizedObjectId because the lookup used
			// ordinal equality.
			details[objectModel.Id] = detail;
		}

		return JsonSerializer.Serialize(details, JsonOptions);
	}

	/// <summary>
	/// Limits the tools to nine resource types; any other resource type is invisible to GetObjects
	/// and GetObjectDetails.
	/// </summary>
	private static bool IsSupportedProjectObject(ObjectModel objectModel) {
		ResourceType resourceType = objectModel.ResourceType;
		return resourceType is ResourceType.Input or ResourceType.RfidReader or ResourceType.Sensor or ResourceType.TextInput or
				ResourceType.Output or ResourceType.Light or ResourceType.Actuator or ResourceType.SmartObject or ResourceType.InternalObject;
	}

	/// <summary>
	/// Matches when the normalized request equals the object's display type name, its ResourceType
	/// enum name or, for external objects, its ObjectType enum name. For example "rfid reader"
	/// becomes RFIDREADER.
	/// </summary>
	private static bool ObjectMatchesType(ObjectModel objectModel, string requestedType) {
		var normalizedRequestedType = NormalizeTypeName(requestedType);
		// An empty request after normalization matches every object.
		if (normalizedRequestedType.Length == 0) {
			return true;
		}

		if (NormalizeTypeName(GetObjectTypeName(objectModel)) == normalizedRequestedType) {
			return true;
		}

		ResourceType resourceType = objectModel.ResourceType;
		if (NormalizeTypeName(resourceType.ToString()) == normalizedRequestedType) {
			return true;
		}

		return objectModel is ExternalObjectModel externalObjectModel &&
				NormalizeTypeName(externalObjectModel.ObjectType.ToString()) == normalizedRequestedType;
	}

	/// <summary>
	/// Builds one group per display type name, each with its sorted ids, placements and applicable
	/// functions. The query is deferred and is evaluated when GetObjects enumerates it.
	/// </summary>
	private static IEnumerable<object> CreateObjectGroups(string? requestedType) {
		IEnumerable<ObjectModel> objects = RoomDirector.Instance.ObjectCollection.Where(IsSupportedProjectObject);
		if (!string.IsNullOrWhiteSpace(requestedType)) {
			objects = objects.Where(obj => ObjectMatchesType(obj, requestedType));
		}

		return objects
			.GroupBy(GetObjectTypeName)
			.OrderBy(group => group.Key, System.StringComparer.CurrentCultureIgnoreCase)
			.Select(group => {
				// Group keys that do not resolve to a known type get an empty function list rather
				// than being dropped.
				var resolvedType = ResolveObjectTypeFromDisplayName(group.Key);
				return new {
					type = "Object",
					group = group.Key,
					availableFunctions = resolvedType == null ? System.Array.Empty<string>() : GetFunctionNames(resolvedType),
					items = group
						.OrderBy(obj => obj.Id, System.StringComparer.CurrentCultureIgnoreCase)
						.Select(obj => obj.Id)
						.Where(id => !string.IsNullOrWhiteSpace(id))
						.ToArray(),
					placements = group.Select(obj => new {
						id = obj.Id,
						placement = AiOrganizationTools.Placement(obj)
					}).ToArray()
				};
			})
			.Where(group => group.items.Length > 0);
	}

	/// <summary>
	/// Same grouping as CreateObjectGroups, applied to locks, switches and operations and using
	/// component Names as identifiers.
	/// </summary>
	private static IEnumerable<object> CreateLogicComponentGroups(string? requestedType) {
		LogicComponentViewModel viewModel = RoomDirector.Instance.LogicComponentViewModel;
		// The three collections are concatenated without deduplication; the group key comes only
		// from the IsLock/IsSwitch flags.
		var components = viewModel.LockCollection
			.Concat(viewModel.SwitchCollection)
			.Concat(viewModel.OperationCollection);

		if (!string.IsNullOrWhiteSpace(requestedType)) {
			components = components.Where(component => LogicComponentMatchesType(component, requestedType));
		}

		return components
			.GroupBy(GetLogicComponentTargetType)
			.OrderBy(group => group.Key, System.StringComparer.CurrentCultureIgnoreCase)
			.Select(group => new {
				type = "LogicComponent",
				group = group.Key,
				availableFunctions = GetFunctionNames(GetLogicComponentResourceType(group.Key)),
				items = group
					.OrderBy(component => component.Name, System.StringComparer.CurrentCultureIgnoreCase)
					.Select(component => component.Name)
					.Where(name => !string.IsNullOrWhiteSpace(name))
					.ToArray(),
				placements = group.Select(component => new {
					id = component.Name,
					placement = AiOrganizationTools.Placement(component)
				}).ToArray()
			})
			.Where(group => group.items.Length > 0);
	}

	/// <summary>
	/// Accepts the target type name, the component's ResourceType name, or "Trigger" for
	/// operations. All comparisons use normalized names, so "logic component lock" matches
	/// LogicComponentLock.
	/// </summary>
	private static bool LogicComponentMatchesType(LogicComponentModel logicComponent, string requestedType) {
		var normalizedRequestedType = NormalizeTypeName(requestedType);
		return NormalizeTypeName(GetLogicComponentTargetType(logicComponent)) == normalizedRequestedType ||
				NormalizeTypeName(logicComponent.ResourceType.ToString()) == normalizedRequestedType ||
				(logicComponent.IsOperation && NormalizeTypeName("Trigger") == normalizedRequestedType);
	}

	/// <summary>
	/// Lock takes precedence over switch. Any component that is neither a lock nor a switch is
	/// treated as an operation.
	/// </summary>
	private static string GetLogicComponentTargetType(LogicComponentModel logicComponent) {
		if (logicComponent.IsLock) {
			return nameof(ResourceType.LogicComponentLock);
		}

		if (logicComponent.IsSwitch) {
			return nameof(ResourceType.LogicComponentSwitch);
		}

		return nameof(ResourceType.LogicComponentOperation);
	}

	/// <summary>
	/// Converts a target type name into the resource type used to look up functions. Any normalized
	/// name other than LOCK or SWITCH maps to the operation type.
	/// </summary>
	private static ResourceType GetLogicComponentResourceType(string targetType) {
		return NormalizeTypeName(targetType) switch {
			"LOCK" => ResourceType.LogicComponentLock,
			"SWITCH" => ResourceType.LogicComponentSwitch,
			_ => ResourceType.LogicComponentOperation
		};
	}

	/// <summary>
	/// Selects non-internal commands whose ResourceTypes include the given type, sorted ordinally
	/// by their AI-facing function name.
	/// </summary>
	private static string[] GetFunctionNames(ResourceType resourceType) {
		return CommandInfoHelper.CommandInfoList.Values
			.Where(function => function.CommandType != CommandType.Internal)
			.Where(function => function.ResourceTypes.Contains(resourceType))
			.Select(AiFunctionReferenceTools.GetFunctionName)
			.OrderBy(functionName => functionName, System.StringComparer.Ordinal)
			.ToArray();
	}

	/// <summary>
	/// Same selection as the ResourceType overload, but smart-object subtypes are also required to
	/// be listed in ExternalObjectTypes.
	/// </summary>
	private static string[] GetFunctionNames(ResolvedObjectType objectType) {
		return CommandInfoHelper.CommandInfoList.Values
			.Where(function => function.CommandType != CommandType.Internal)
			.Where(function => FunctionAppliesToObjectType(function, objectType))
			.Select(AiFunctionReferenceTools.GetFunctionName)
			.OrderBy(functionName => functionName, System.StringComparer.Ordinal)
			.ToArray();
	}

	private static object GetStateValueDefinition(ResolvedObjectType objectType) {
		// Smart objects never expose a state value, whatever their subtype.
		if (objectType.SmartObjectType.HasValue) {
			return NoStateValue();
		}

		// Only input-like types, outputs and variables (InternalObject) have a readable state.
		// Light, Actuator and anything else fall through to NoStateValue.
		return objectType.ResourceType switch {
			ResourceType.Input => new {
				available = true,
				valueType = "integer",
				returnType = "number",
				description = "Discrete or integer input state. Normally 0 is inactive and 1 is active, but hardware can also use other integer values."
			},
			ResourceType.Output => new {
				available = true,
				valueType = "integer",
				returnType = "number",
				description = "Discrete or integer output state. Normally 0 is inactive and 1 is active."
			},
			ResourceType.Sensor => new {
				available = true,
				valueType = "integer",
				returnType = "number",
				description = "Interpreted sensor value. The raw sensor value is translated to an integer such as 0, 1, 2 or 3."
			},
			ResourceType.TextInput => new {
				available = true,
				valueType = "string",
				returnType = "string",
				description = "Text input value."
			},
			ResourceType.RfidReader => new {
				available = true,
				valueType = "string",
				returnType = "string",
				description = "RFID tag value as a string. Known tags are translated to their configured token name; no tag is '-'."
			},
			ResourceType.InternalObject => new {
				available = true,
				valueType = "string",
				returnType = "string",
				description = "Variable value set by setVariable. Parse only when the variable intentionally stores a number."
			},
			_ => NoStateValue()
		};
	}

	/// <summary>
	/// Placeholder shape for types without state; it uses a "type" field where the available shapes
	/// use valueType and returnType.
	/// </summary>
	private static object NoStateValue() {
		return new {
			available = false,
			type = "none",
			description = "No state value is applicable for getState or conditions."
		};
	}

	/// <summary>
	/// External objects are named by their object subtype; every other model is named by its
	/// resource type, both through NameHelper.
	/// </summary>
	private static string GetObjectTypeName(ObjectModel objectModel) {
		return objectModel is ExternalObjectModel externalObjectModel
				? NameHelper.GetEnumName(externalObjectModel.ObjectType)
				: NameHelper.GetEnumName(objectModel.ResourceType);
	}

	/// <summary>
	/// Removes every whitespace character, not only the ends, and upper-cases culture-invariantly;
	/// null becomes the empty string. Example: " Hue Scene  Controller" becomes HUESCENECONTROLLER.
	/// </summary>
	private static string NormalizeTypeName(string? value) {
		return new string((value ?? string.Empty)
			.Trim()
			.Where(character => !char.IsWhiteSpace(character))
			.ToArray())
			.ToUpperInvariant();
	}

	/// <summary>
	/// Accepts either the enum name or the NameHelper display name. Resource types are tried before
	/// smart-object subtypes, and the first match wins.
	/// </summary>
	private static bool TryResolveObjectType(string objectType, out ResolvedObjectType resolvedType) {
		var normalizedObjectType = NormalizeTypeName(objectType);

		ResourceType[] supportedResourceTypes = [
			ResourceType.Input,
			ResourceType.TextInput,
			ResourceType.RfidReader,
			ResourceType.Sensor,
			ResourceType.Output,
			ResourceType.Light,
			ResourceType.Actuator,
			ResourceType.InternalObject
		];

		foreach (var resourceType in supportedResourceTypes) {
			var displayName = NameHelper.GetEnumName(resourceType);
			if (NormalizeTypeName(resourceType.ToString()) == normalizedObjectType ||
					NormalizeTypeName(displayName) == normalizedObjectType) {
				// Plain resource types carry no smart subtype, which is what makes
				// FunctionAppliesToObjectType skip the subtype check.
				resolvedType = new ResolvedObjectType(resourceType, null, displayName);
				return true;
			}
		}

		SmartObjectType[] smartObjectTypes = [
			SmartObjectType.VideoPlayer,
			SmartObjectType.AudioPlayer,
			SmartObjectType.TextViewer,
			SmartObjectType.ImageViewer,
			SmartObjectType.TimeViewer,
			SmartObjectType.AudioInput,
			SmartObjectType.CustomViewer,
			SmartObjectType.CustomHandler,
			SmartObjectType.HueSceneController
		];

		foreach (var smartObjectType in smartObjectTypes) {
			var displayName = NameHelper.GetEnumName(smartObjectType);
			if (NormalizeTypeName(smartObjectType.ToString()) == normalizedObjectType ||
					NormalizeTypeName(displayName) == normalizedObjectType) {
				// Smart subtypes are recorded under ResourceType.SmartObject, so function lookup
				// requires both the resource type and the subtype.
				resolvedType = new ResolvedObjectType(ResourceType.SmartObject, smartObjectType, displayName);
				return true;
			}
		}

		// On failure the out value is null despite the non-nullable type; callers must read it
		// only when true is returned.
		resolvedType = null!;
		return false;
	}

	/// <summary>
	/// A function applies when it targets the resource type and, for smart objects, also lists the
	/// subtype among its external object types.
	/// </summary>
	private static bool FunctionAppliesToObjectType(CommandInfoModel function, ResolvedObjectType objectType) {
		if (!function.ResourceTypes.Contains(objectType.ResourceType)) {
			return false;
		}

		return objectType.SmartObjectType == null ||
				function.ExternalObjectTypes.Contains(objectType.SmartObjectType.Value);
	}

	/// <summary>
	/// Nullable wrapper around TryResolveObjectType, used for group keys and object type names that
	/// may fall outside the fixed list.
	/// </summary>
	private static ResolvedObjectType? ResolveObjectTypeFromDisplayName(string displayName) {
		return TryResolveObjectType(displayName, out var resolvedType) ? resolvedType : null;
	}

	/// <summary>
	/// Object types resolve first and return their display name. Otherwise the logic component
	/// names are tried, each in singular or plural form.
	/// </summary>
	private static bool TryResolveTargetType(string targetType, out string displayName) {
		if (TryResolveObjectType(targetType, out var resolvedType)) {
			displayName = resolvedType.DisplayName;
			return true;
		}

		var normalizedTargetType = NormalizeTypeName(targetType);
		string[] logicComponentTargetTypes = [
			nameof(ResourceType.LogicComponentLock),
			nameof(ResourceType.LogicComponentSwitch),
			nameof(ResourceType.LogicComponentOperation),
			"Trigger"
		];

		foreach (var candidateTargetType in logicComponentTargetTypes) {
			if (NormalizeTypeName(candidateTargetType) == normalizedTargetType ||
					NormalizeTypeName(candidateTargetType + "s") == normalizedTargetType) {
				// Trigger has no ResourceType of its own, so it is reported as
				// LogicComponentOperation; this keeps it consistent with the operation group keys.
				displayName = candidateTargetType == "Trigger"
						? nameof(ResourceType.LogicComponentOperation)
						: candidateTargetType;
				return true;
			}
		}

		displayName = null!;
		return false;
	}

	/// <summary>
	/// Result of type resolution. SmartObjectType is set only for smart objects, and DisplayName is
	/// the NameHelper name used as a key in output and in ObjectTypeDescriptions.
	/// </summary>
	private sealed record ResolvedObjectType(ResourceType ResourceType, SmartObjectType? SmartObjectType, string DisplayName);
}
