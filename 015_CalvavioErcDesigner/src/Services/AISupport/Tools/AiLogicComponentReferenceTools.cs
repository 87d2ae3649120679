/*
 * Produces a strict JSON Schema describing the details of one Logic Component type. The caller's
 * type string is normalized and mapped to one of seven public types; an unknown value returns an
 * error JSON object instead of a schema. CreateSchema assembles the shared properties and the flow
 * links, and AddTypeProperties adds the type-specific fields. Lock and Switch fields are then
 * marked read-only, and the result is closed with additionalProperties false and serialized
 * through AiJsonSchemaHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcDesigner.Services.AISupport.Tools;

/// <summary>
/// Provides strict type-specific schemas for getLogicComponentDetails output.
/// </summary>
internal static class AiLogicComponentReferenceTools
{
	public static string GetSchema(string? logicComponentType)
	{
		// Normalization removes every whitespace character and uppercases the text. For example, "
		// exp erience " becomes "EXPERIENCE", and "Trigger" is then treated as an alias for
		// OPERATION.
		string normalized = Normalize(logicComponentType);
		if (normalized == "TRIGGER")
		{
			normalized = "OPERATION";
		}
		var description = CreateSchema(normalized);
		if (description == null)
		{
			// An invalid type still returns a JSON string, not an exception. RequestedValue echoes
			// the trimmed input, or null when the input was null.
			return JsonSerializer.Serialize(new
			{
				Error = "invalid_logic_component_type",
				RequestedValue = logicComponentType?.Trim(),
				ValidValues = new[] { "System", "Puzzle", "Action", "Experience", "Lock", "Switch", "Operation" },
				Message = $"Logic Component type '{logicComponentType?.Trim()}' does not exist."
			});
		}
		description["$schema"] = AiJsonSchemaHelper.Draft202012;
		// Serialize writes "$schema" as the first key. Whatever was assigned on the line above is
		// replaced by the same value.
		return AiJsonSchemaHelper.Serialize(description);
	}

	private static Dictionary<string, object?>? CreateSchema(string type)
	{
		// This mapping is the only gate for valid types. SYSTEM has no case in AddTypeProperties,
		// so it receives just the shared properties and the flow properties.
		string? publicType = type switch
		{
			"SYSTEM" => "System",
			"PUZZLE" => "Puzzle",
			"ACTION" => "Action",
			"EXPERIENCE" => "Experience",
			"LOCK" => "Lock",
			"SWITCH" => "Switch",
			"OPERATION" => "Operation",
			_ => null
		};
		if (publicType == null)
		{
			return null;
		}

		var properties = new Dictionary<string, object?>
		{
			["name"] = String("Name", "Unique Logic Component name."),
			["placement"] = AiJsonSchemaHelper.Property(
				"Placement", "object",
				"Read-only Group/Subgroup IDs, names and path. Not editable Logic Component settings."),
			["logicComponentType"] = AiJsonSchemaHelper.Property(
				"Logic Component Type", "string", constant: publicType),
			["events"] = Events(type, type == "PUZZLE")
		};
		var required = new List<string> { "name", "logicComponentType", "events" };

		if (type is "SYSTEM" or "PUZZLE" or "ACTION" or "EXPERIENCE")
		{
			properties["previousComponentInFlow"] =
				StringArray("Previous components in flow", "Names of Logic Components connected before this component.");
			properties["nextComponentInFlow"] =
				StringArray("Next components in flow", "Names of Logic Components connected after this component.");
			// The flow links are required only for these four types. Lock, Switch and Operation
			// schemas never contain them.
			required.AddRange(new[] { "previousComponentInFlow", "nextComponentInFlow" });
		}

		// This call must run before the read-only loop, because the loop can only mark fields that
		// already exist. Names that are absent for a type, such as lockType on a Switch, are
		// skipped by TryGetValue.
		AddTypeProperties(type, properties, required);
		if (type is "LOCK" or "SWITCH")
		{
			foreach (string fieldName in new[]
			         {
				         "lockOutputId", "lockType", "pulseDurationMilliseconds",
				         "feedbackInputId", "readyCondition", "doorPositionCondition",
				         "startDefault", "resetDefault", "switchType", "switchOutputId"
			         })
			{
				if (properties.TryGetValue(fieldName, out object? property) &&
				    property is Dictionary<string, object?> description)
				{
					description["readOnly"] = true;
				}
			}
		}
		if (type == "LOCK")
		{
			// lockIo is added as a property but is not placed in required. Because
			// additionalProperties is false, it must be declared here to be allowed at all.
			properties["lockIo"] = AiJsonSchemaHelper.Property(
				"Lock I/O knowledge", "object",
				"Read-only resolved Object references, configured inversion, feedback meaning and effective Ready conditions. Not live status or editable settings.");
			((Dictionary<string, object?>)properties["lockIo"]!)["readOnly"] = true;
		}
		string schemaDescription = type == "LOCK"
			? "JSON Schema for a Lock Logic Component. Its Game Host visibility is configurable for when the game is stopped or running, with both enabled by default."
			: type == "SWITCH"
				? "JSON Schema for a Switch Logic Component. Its Game Host visibility is configurable for when the game is stopped or running, with both enabled by default."
				: type == "OPERATION"
					? "JSON Schema for an Operation Logic Component. Its Game Host visibility is configurable for when the game is stopped or running."
					: $"JSON Schema for the output of Project_GetLogicComponentDetails for a {publicType} Logic Component.";
		// The title is built from the public name. For example, "Lock" produces "Lock Logic
		// Component".
		return AiJsonSchemaHelper.ObjectSchema(
			publicType + " Logic Component",
			schemaDescription,
			properties, required);
	}

	private static void AddTypeProperties(
		string type,
		IDictionary<string, object?> properties,
		List<string> required)
	{
		switch (type)
		{
			// Puzzle and Action share nine required fields. Only Puzzle additionally requires
			// useCustomScript.
			case "PUZZLE":
				AddPuzzleOrActionProperties(properties, required, "Game Host needs to confirm Puzzle solved");
				properties["useCustomScript"] = Boolean(
					"Use custom script", "Puzzle logic and completion are handled by a script.");
				required.Add("useCustomScript");
				break;
			case "ACTION":
				AddPuzzleOrActionProperties(properties, required, "Game Host needs to confirm Action");
				break;
			case "EXPERIENCE":
				// With the integer flag set, Number emits type "integer" with a minimum of 0.
				properties["absoluteDurationSeconds"] = Number(
					"Duration (seconds)", "Duration players must wait before the Experience is completed.", true);
				properties["calculatedDurationFromEffectSequence"] = Boolean(
					"Calculate from effect sequence",
					"Whether the duration is derived from the On Activate Effect Sequence.");
				required.AddRange(new[]
				{
					"absoluteDurationSeconds",
					"calculatedDurationFromEffectSequence"
				});
				break;
			// Lock fields are marked nullable where they may be null. pulseDurationMilliseconds,
			// feedbackInputId and doorPositionCondition are optional, while lockOutputId is
			// required yet may be null.
			case "LOCK":
				properties["lockOutputId"] = String(
					"Lock Output ID",
					"Output controlling the Lock. Null when lockType is Virtual.",
					true);
				properties["lockType"] = Enum(
					"Lock type", new[] { "ElectroMagnetic", "Mechanical", "Virtual" });
				properties["pulseDurationMilliseconds"] = Number(
					"Pulse Duration (ms)",
					"Applicable only when lockType is Mechanical.",
					true);
				properties["feedbackInputId"] = String(
					"Door Input ID",
					"Door Locked Input ID for Mechanical; Door Closed Input ID for ElectroMagnetic/Virtual. Closed does not confirm locked.",
					true);
				properties["readyCondition"] = Enum("Ready condition (Locked/Unlocked means Energized/De-energized for ElectroMagnetic/Virtual)", new[]
				{
					"Locked", "Unlocked", "Energized", "De-energized", "Don't care"
				});
				properties["doorPositionCondition"] = Enum(
					"Additional door position ready condition for ElectroMagnetic/Virtual; both conditions must match",
					new[] { "Closed", "Open", "Don't care" });
				properties["startDefault"] = Enum(
					"Lock at game start", new[] { "Locked", "Unlocked", "Unchanged" });
				properties["resetDefault"] = Enum(
					"Lock at reset game", new[] { "Locked", "Unlocked", "Unchanged" });
				AddGameHostVisibilityProperties(properties, required, "Lock");
				required.AddRange(new[]
				{
					"lockOutputId",
					"lockType",
					"readyCondition",
					"startDefault",
					"resetDefault"
				});
				break;
			case "SWITCH":
				properties["switchType"] = Enum(
					"Switch type", new[] { "Output", "Virtual" });
				properties["switchOutputId"] = String(
					"Switch Output ID",
					"Output controlled by the Switch. Null when switchType is Virtual.",
					true);
				properties["readyCondition"] = Enum(
					"Ready condition", new[] { "On", "Off", "Don't care" });
				properties["startDefault"] = Enum(
					"Switch at game start", new[] { "On", "Off", "Unchanged" });
				properties["resetDefault"] = Enum(
					"Switch at reset game", new[] { "On", "Off", "Unchanged" });
				AddGameHostVisibilityProperties(properties, required, "Switch");
				required.AddRange(new[]
				{
					"switchType",
					"switchOutputId",
					"readyCondition",
					"startDefault",
					"resetDefault"
				});
				break;
			case "OPERATION":
				properties["useCustomScript"] = Boolean(
					"Use custom script", "Whether the Operation behavior is handled by a script.");
				AddGameHostVisibilityProperties(properties, required, "Operation");
				// triggerTimeSeconds uses "number" rather than "integer", so fractional seconds
				// with a minimum of 0 are accepted.
				properties["triggersOnGameFail"] = Boolean("Triggers on game fail");
				properties["triggersOnGameTime"] = Boolean("Triggers on game time");
				properties["triggerTimeSeconds"] = Number(
					"Trigger time (seconds)", "Game time at which the Operation starts.");
				required.AddRange(new[]
				{
					"useCustomScript",
					"triggersOnGameFail",
					"triggersOnGameTime",
					"triggerTimeSeconds"
				});
				break;
		}
	}

	/// <summary>
	/// Both visibility flags are always added to required, for Lock, Switch and Operation.
	/// </summary>
	private static void AddGameHostVisibilityProperties(
		IDictionary<string, object?> properties,
		List<string> required,
		string componentType)
	{
		properties["showWhenGameStopped"] = Boolean(
			"Show in Game Host when game is stopped",
			$"Whether the {componentType} is represented as an interactive control while the game is stopped.");
		properties["showWhenGameRunning"] = Boolean(
			"Show in Game Host when game is running",
			$"Whether the {componentType} is represented as an interactive control while the game is running.");
		required.AddRange(new[] { "showWhenGameStopped", "showWhenGameRunning" });
	}

	private static void AddPuzzleOrActionProperties(
		IDictionary<string, object?> properties,
		List<string> required,
		string confirmationTitle)
	{
		properties["estimatedDurationSeconds"] = Number(
			"Duration (seconds)", "Estimated completion duration.", true);
		properties["manualCompletion"] = Boolean(
			confirmationTitle,
			"Require manual confirmation. The completion button is Confirm, including with Override enabled. Other puzzles and actions use Complete when available.");
		properties["confirmationInstruction"] = String(
			"Operator instruction (optional)",
			"Text shown beside Confirm when manualCompletion is enabled. Empty text uses Needs manual completion. Separate from Solution note. Edit using EditLogicComponentGeneral.",
			true);
		properties["gameHostObjects"] = StringArray(
			"Objects to monitor", "ObjectIds shown to the Game Host.");
		properties["solutionNote"] = String("Solution note", nullable: true);
		properties["solutionImage"] = String(
			"Solution image", "Project image filename.", true);
		properties["solvedConditions"] = ConditionArray(
			"Solved conditions", "Conditions that must all be true for completion.");
		properties["solvedDelaySeconds"] = Number(
			"Solved delay (seconds)",
			"Time the solved conditions must remain true.");
		properties["readyCondition"] = Enum("Ready condition", new[]
		{
			"Unsolved", "Solved", "Don't care"
		});
		// Nullable fields such as solutionNote are still required. The key must be present even
		// when its value is null.
		required.AddRange(new[]
		{
			"estimatedDurationSeconds",
			"manualCompletion",
			"confirmationInstruction",
			"gameHostObjects",
			"solutionNote",
			"solutionImage",
			"solvedConditions",
			"solvedDelaySeconds",
			"readyCondition"
		});
	}

	/// <summary>
	/// When On Condition events are supported, each item must match exactly one branch of "oneOf".
	/// A plain event allows only "name", because additionalProperties is false, while an On
	/// Condition event requires "conditionId". The two branches therefore cannot both match a
	/// single item.
	/// </summary>
	private static object Events(string logicComponentType, bool supportsOnCondition)
	{
		string eventDescription = logicComponentType switch
		{
			"LOCK" => "A Virtual Lock has On Start and On Stop Events. Hardware-controlled Locks have no Events. On Start runs when the Lock becomes locked; On Stop runs when it becomes unlocked.",
			"SWITCH" => "A Virtual Switch has On Start and On Stop Events. Output-controlled Switches have no Events. On Start runs when the Switch becomes on; On Stop runs when it becomes off.",
			_ => "Every Event has an Effect Sequence, reviewed separately with Project_GetEffectSequence."
		};
		var subjectEvent = AiJsonSchemaHelper.ObjectSchema(
			"Event", "An Event belonging to the Logic Component.",
			new Dictionary<string, object?> { ["name"] = String("Event name") },
			new[] { "name" });
		if (!supportsOnCondition)
		{
			return new Dictionary<string, object?>
			{
				["title"] = "Events",
				["description"] = eventDescription,
				["type"] = "array",
				["items"] = subjectEvent
			};
		}
		var onCondition = AiJsonSchemaHelper.ObjectSchema(
			"On Condition Event", "A numbered On Condition Event with its triggering conditions.",
			new Dictionary<string, object?>
			{
				["name"] = String("Event name", "Displayed as On Condition (n)."),
				["conditionId"] = String("Condition ID", "Numeric string shown in the Event name."),
				["conditions"] = ConditionArray("Conditions", "Conditions that must all be true to trigger the Event.")
			},
			new[] { "name", "conditionId", "conditions" });
		return new Dictionary<string, object?>
		{
			["title"] = "Events",
			["description"] = eventDescription,
			["type"] = "array",
			["items"] = new Dictionary<string, object?> { ["oneOf"] = new object[] { subjectEvent, onCondition } }
		};
	}

	/// <summary>
	/// The items are constrained only to be objects. Their detailed shape is deferred, through the
	/// description text, to the separate condition schema.
	/// </summary>
	private static object ConditionArray(string title, string description)
	{
		return new Dictionary<string, object?>
		{
			["title"] = title,
			["description"] = description + " Each item follows Reference_GetConditionSchema.",
			["type"] = "array",
			["items"] = new Dictionary<string, object?> { ["title"] = "Condition", ["type"] = "object" }
		};
	}

	private static object String(string title, string? description = null, bool nullable = false)
	{
		return AiJsonSchemaHelper.Property(title, "string", description, nullable: nullable);
	}

	private static object Boolean(string title, string? description = null)
	{
		return AiJsonSchemaHelper.Property(title, "boolean", description);
	}

	/// <summary>
	/// Every numeric field produced here gets a minimum of 0, so negative durations and times fail
	/// validation.
	/// </summary>
	private static object Number(string title, string? description = null, bool integer = false)
	{
		return AiJsonSchemaHelper.Property(
			title, integer ? "integer" : "number", description, minimum: 0);
	}

	private static object Enum(string title, string[] values)
	{
		// The values are cast to object[] because Property accepts enum values as objects.
		return AiJsonSchemaHelper.Property(
			title, "string", enumValues: values.Cast<object>().ToArray());
	}

	private static object StringArray(string title, string description)
	{
		return new Dictionary<string, object?>
		{
			["title"] = title,
			["description"] = description,
			["type"] = "array",
			["items"] = new { type = "string" }
		};
	}

	private static string Normalize(string? value)
	{
		// The Trim step is already covered by the whitespace filter that follows it, which strips
		// interior whitespace as well.
		return new string((value ?? string.Empty).Trim().Where(
			character => !char.IsWhiteSpace(character)).ToArray()).ToUpperInvariant();
	}
}
