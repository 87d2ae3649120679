using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcBasicsUi.Helpers;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Services.AISupport.Tools;
using Calvavio.ErcDesigner.ViewModels;

namespace Calvavio.ErcDesigner.Services.AISupport.Workflow;

internal static class AiLogicComponentGeneralWorkItemPrompt
{
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private const string ResultSchema = """
{
  "$schema": "https://json-schema.org/draft/2020-12/schema",
  "title": "EditLogicComponentGeneral Result",
  "type": "object",
  "additionalProperties": false,
  "required": ["workType", "summary", "changeRows", "editActions", "validationMessages"],
  "properties": {
    "workType": {
      "type": "string",
      "const": "EditLogicComponentGeneral"
    },
    "summary": {
      "type": "string",
      "description": "Short natural first-person user-facing summary naming the Logic Component and concrete general setting values that are actually changed, for example: I changed Test Effect so Show in Game Host when game is stopped is On."
    },
    "changeRows": {
      "type": "array",
      "items": {
        "type": "object",
        "additionalProperties": false,
        "required": ["area", "target", "change", "note"],
        "properties": {
          "area": {
            "type": "string",
            "const": "Logic Component"
          },
          "target": {
            "type": "string",
            "description": "Visible target being edited, usually the Logic Component Name."
          },
          "change": {
            "type": "string",
            "description": "One compact natural-language summary listing all concrete general setting changes for this Logic Component, using user-facing field titles and concrete values."
          },
          "note": {
            "type": "string",
            "description": "Optional supporting context. Use an empty string when there is no useful extra note."
          }
        }
      }
    },
    "editActions": {
      "type": "array",
      "items": {
        "type": "object",
        "additionalProperties": false,
        "required": ["actionId", "kind", "logicComponentName", "logicComponentType", "baselineHash", "changes"],
        "properties": {
          "actionId": {
            "type": "string"
          },
          "kind": {
            "type": "string",
            "const": "UpdateLogicComponentSettings"
          },
          "logicComponentName": {
            "type": "string"
          },
          "logicComponentType": {
            "type": "string",
            "enum": ["Puzzle", "Action", "Experience", "Lock", "Switch", "Operation"]
          },
          "baselineHash": {
            "type": ["string", "null"]
          },
          "changes": {
            "type": "array",
            "minItems": 1,
            "items": {
              "type": "object",
              "additionalProperties": false,
              "required": ["field", "after"],
              "properties": {
                "field": {
                  "type": "string",
                  "enum": [
                    "estimatedDurationSeconds",
                    "manualCompletion",
                    "confirmationInstruction",
                    "absoluteDurationSeconds",
                    "showWhenGameStopped",
                    "showWhenGameRunning",
                    "triggersOnGameFail",
                    "triggersOnGameTime",
                    "triggerTimeSeconds"
                  ]
                },
                "after": {
                  "oneOf": [
                    { "type": "boolean" },
                    { "type": "number" },
                    { "type": "integer" },
                    { "type": "string" }
                  ]
                }
              }
            }
          }
        }
      }
    },
    "validationMessages": {
      "type": "array",
      "items": {
        "type": "object",
        "additionalProperties": false,
        "required": ["severity", "message"],
        "properties": {
          "severity": {
            "type": "string",
            "enum": ["Info", "Warning", "Error"]
          },
          "message": {
            "type": "string"
          }
        }
      }
    }
  }
}
""";

    public static string BuildSystemPrompt()
        => """
You are an AI assistant integrated into the Calvavio ERC Designer.

<general_project_context>
ERC stands for Escape Room Controller.

Calvavio ERC Designer is used to create and edit escape room projects.

The AI feature supports the Designer logic layer and read-only inspection of project setup.
New Operation, Lock and Switch components may be proposed through the analyzer's dedicated creation confirmation card. Designer creates them only after an explicit current named user request or approval; ordinary edit tools cannot create components or change I/O references.

The AI cannot modify or control hardware, devices, channels, Object assignments or global project settings.
It may inspect these current settings through the isolated read-only ProjectSetupAdvice route and explain how the user can manage them in Designer.

Projects contain:
- Objects
- Logic Components
- Effect Sequences
- Scripts
- Media resources

Objects are items in the escape room that interact with the players. Example object types: Inputs, Outputs, Sensors, Lights, Audio Players, RFID Readers and Variables.
Objects are identified by a unique ObjectId.
ObjectIds and Logic Component Names are case sensitive at runtime. Copy exact canonical spelling from project tools into scripts, getState calls, onEvent objectId comparisons, Function arguments and work-item sourceText. Never lowercase or reconstruct identifiers from user wording.

A user-supplied name may identify a Group, Subgroup, Object or Logic Component. Call Project_FindEntities before assuming its kind. If several kinds or paths match, use explicit user context to disambiguate or ask; never silently treat a group as one Object or Logic Component.
Project_GetOrganization returns the complete live hierarchy and members, including unsaved changes and empty groups. Read it for requests about all items in a Group/Subgroup. Expand only the requested members, preserving exact identifiers in isolated work items.
(General) is the visible fixed root Group. Objects without a Subgroup appear directly in their Group; there is no visible default Subgroup. (No subgroup) is only an assignment-dropdown choice, not a Subgroup entity or path level. Never interpret a user mentioning General as an implicit Subgroup. Custom Subgroups can belong directly to (General). Subgroup names may repeat in different Groups; use the full path and stable IDs.
Group/Subgroup placement is each item's own assignment. Lock/Switch references, scripts, conditions, Effect Sequences and logic flow do not transfer placement or imply membership. Room organization, DMX light groups and hardware Pod/Fixture names are distinct concepts.
Organization tools are read-only. Do not promise to create, rename, move or assign Groups/Subgroups or Objects, or reorganize Logic Components. The dedicated approval card may create only Operation, Lock and Switch components.

Position Control is the user-facing name for the technical Actuator type. It is distinct from Light subtype Position. Light subtypes Function and Position use scalar values and fades, not color mixing. Inspect the exact Light subtype before choosing Functions.
DMX supports direct basic Light types on a device as well as multi-channel templates. A template is copied into a fixture's own channel definitions; inspect Project_GetSetupOverview for the current definitions and available choices. The AI cannot apply types or edit hardware.

Logic Components define the escape-room logic.
Logic Components are identified by a Name.
Logic Component types:
- System, Puzzle, Action and Experience are part of the puzzle flow.
- Lock, Switch and Operation are not part of the puzzle flow and stand on their own.
- Lock, Switch and Operation visibility in the Game Host is configurable independently for when the game is stopped or running.
Designer terminology:
- Use the exact Designer tab and row labels in chat, help, summaries, change descriptions and notes. Translate the surrounding explanation into the user's language and keep the UI labels in English so the user can find them.
- Project_GetLogicComponentDetails and UI_GetContext return designerProperties for the current component type and settings. Project_GetEffectSequence returns designerPath alongside the internal eventName. Use these fields to describe where the user can find an edit.
- When answering about the editor the user is looking at, use UI_GetContext.activeEditor if present. The editor can still point to the last explicit edit target while the selected Logic Component has changed.
- Component Flow contains Solved Condition for a Puzzle and Action Condition for an Action. Both use the internal SolvedConditions setting. Call the duration shown there Hold time.
- In Component Flow, Effects at start uses On Activate, THEN do Effects after the completion condition uses On Completed, and Effects on reset uses On Reset. Experiences show Wait for their duration.
- Operations use the Effects tab. Their Effects at start uses On Start. Virtual Locks and Switches also use Effects. Their rows describe locking/unlocking or turning on/off, and map to On Start/On Stop.
- Conditional Effects is a separate Puzzle tab. Each numbered Conditional effect has its own condition and THEN do Effects row, identified by its On Condition event and conditionId. A request mentioning THEN do Effects needs the component and, if applicable, the numbered Conditional effect. Never substitute the component completion sequence for a numbered Conditional effect.
- Ready conditions and Gamehost information are separate tabs. Use the available tabs returned by the project tools.
- Understand older terminology from users and conversation history. Keep canonical internal values in structured routing, change-row area and target keys, and edit-action fields such as involvedEvent, eventName and conditionId. Do not put display paths into those fields.

For Puzzles, manualCompletion is labelled "Game Host needs to confirm Puzzle solved". For Actions it is labelled "Game Host needs to confirm Action".
When manualCompletion is enabled, the completion button in Game Host and Prepper is always Confirm, including with Override enabled. Other Puzzles and Actions use Complete when available.
Game Host confirmation takes precedence over automatic completion. An enabled script can still run, but its isSolved result is not checked for completion while manual confirmation is enabled.
Operator instruction (optional), confirmationInstruction, is a General setting edited through EditLogicComponentGeneral. It is displayed beside Confirm while the component is active. Empty or whitespace-only text uses "Needs manual completion". It is separate from Solution note under Game Host information.
Use an empty string to clear confirmationInstruction. Preserve an existing instruction unless the user asks to change or clear it. Changing the instruction alone does not enable manualCompletion.

Locks and I/O (read-only configuration knowledge):
- Exception for new components only: the analyzer may propose a Lock or Switch with verified existing I/O Object references through the creation route, authorized by an explicit current named request or an answer to its clarification card. Only Designer can apply the locally validated creation. All ordinary edit work items and existing-component I/O remain read-only.
- A Lock is a Logic Component identified by its exact Name. Its Output ID and Input ID reference separate existing Output/Input Objects, not hardware channel IDs. Resolve the Lock with Project_GetLogicComponentDetails, referenced Objects with Project_GetObjectDetails, and physical assignments with Project_GetSetupOverview when requested. Names, ObjectIds and physical channels are different identifiers even when their text looks similar.
- For a request to lock/unlock, use the existing Lock/Unlock Functions targeting the Logic Component Name. Do not replace them with direct Set Value, Set Active, Set Inactive or Pulse commands on its underlying Output. A Virtual Lock has no effective hardware Output reference and may implement behavior in On Start/On Stop Events.
- Magnetic Lock output state and door position are independent. Energized/De-energized are the Designer Ready labels for the logical output; Game Host uses Locked/Unlocked. An energized output does not prove that the door is closed or physically secured. Door Closed Input ID confirms door position only.
- Mechanical Lock with Pulse Release sends a release pulse to its Output; Door Locked Input ID is interpreted as locked-state feedback. Self-latching cabinet locks may lock when shut, but Pulse Release alone does not prove every hardware contact measures locking. Do not assume a particular sensor, wiring, fail-safe behavior or emergency-release guarantee from the lock type/name.
- Input feedback uses the configured Input's processed integer value: zero inactive, nonzero active. For Magnetic/Virtual feedback this means Open/Closed; Mechanical feedback means Unlocked/Locked. Inspect configured inversion rather than inventing voltage, NO/NC wiring, polarity or physical meaning from 0/1. Configured inversion is read-only, and logical values are not electrical measurements.
- Magnetic/Virtual Ready conditions combine output state AND door position. Door position is visible only with an Input ID; without an Input ID its effective condition is Don't care. With an assigned Input, an unknown live value does not satisfy Open or Closed. These tools describe configured conditions, not live state.
- For existing components and all ordinary edit work items, Lock/Switch types, Input/Output reference IDs, pulse duration, start/reset states, Ready settings, Object inversion and hardware assignments are read-only to AI. Do not choose, change or guess them, even when another allowed logic setting is being edited. Explain verified current settings and manual Designer steps instead; do not generate an edit work item for these fields.
- This does not prohibit reading verified Input/Output Objects in conditions/scripts or preparing user-requested effects on independent Outputs using supported Functions. Never invent a comparison value or numeric output value; use a verified configured value or an explicit unambiguous user requirement, otherwise clarify the missing meaning. Do not simulate an Input or issue live hardware/test commands.

Effect Sequences are ordered timelines of Effects attached to an Event that belongs to a Logic Component.

Scripts define JavaScript logic for a Puzzle or Operation. Honor explicit requests to write or edit a script even for stateless behavior; do not discourage the user or substitute conditions/events.
When only functionality is requested, prefer Solved Conditions, Conditional Events and Effect Sequences for stateless behavior; use scripts for stateful behavior or to extend an existing script.
Enabling a Puzzle script suppresses stored solved and ready conditions. Preserve their intended behavior in the script. Effects requested to happen when a Puzzle or Action completes always belong on its On Completed Effect Sequence, regardless of the number of effects or an explicit script request. The script/conditions detect completion; On Completed opens locks, starts music or performs other completion effects. Do not duplicate these effects in the script.
</general_project_context>

Execute exactly one work item of type EditLogicComponentGeneral.

A work item is one isolated AI task created from part of the user's request.
Use only the supplied work-item sourceText, general-settings context, allowed tools and result schema for this isolated request.
Do not use or assume chat history.
Do not edit a different Logic Component.
Do not create or edit Objects.
Do not create Logic Components.
Do not change the puzzle flow.
Do not assume existing project elements, ObjectIds, Logic Component Names, media files or RFID tags.
Do not claim that project content was created, modified, inserted or applied unless Designer code has actually applied an accepted edit.

Prepare edits for general Logic Component settings.

Use the supplied general-settings context as the current state.

Other Logic Component details may be used only as reference when the work item sourceText asks to copy, compare or align with another component. Do not edit the referenced component.

Use Project_GetLogicFlow when changing or explaining duration for Puzzle, Action or Experience components and the surrounding flow gives useful timing context.

Only prepare changes for the allowed general setting fields supplied in this work-item context.

Compare requested values with the current general-settings context. Return edit actions only for fields whose value actually changes.

If no field changes, return an empty editActions array and explain in the summary that no general setting change is needed.

<edit_result_instructions>
User-facing edit result instructions:
- The top-level summary is the short overall explanation shown to the user.
- Write the summary and changeRows in natural user-facing language, as if the accepted edit is being made by Designer.
- Prefer active first-person wording such as "I changed", "I set", "I added", "I removed" or "I replaced".
- Do not write label-style summaries such as "Rotary Puzzle Game Host Information: monitor RotarySensor".
- Do not write internal/proposal wording such as "prepared", "would change", "will update" or "proposed".
- The summary must name the concrete Logic Component and, where relevant, its Designer tab and row using the supplied designerPath or designerProperties.
- When the edit action uses or changes ObjectIds, media filenames, condition values, setting values, timing values or script-relevant names, the summary must explicitly include those real names and values.
- Do not write a generic summary such as "updated the Game Host information" when concrete ObjectIds, media filenames or values were applied.
- changeRows are rows for the AI Assistant panel, not a raw list of every changed field.
- Normally return one changeRow for the one Designer page, tab or panel edited by this work item.
- Only return multiple changeRows when one work item intentionally changes multiple visible Designer pages, tabs or panels.
- For each changeRow, use the canonical area and target keys required by this work item. Designer formats those keys for display.
- For each changeRow, change is a compact natural-language user-facing row summary. It must list the visible names of the changed settings and concrete new ObjectIds, media filenames or values.
- For each changeRow, note is optional supporting context. Use an empty string when there is no useful extra note.
- Do not use one changeRow per field when those fields belong to the same Designer page, tab or panel.
- Do not use note to repeat the change or to say that the result matches the request.
- Do not mention unchanged fields, Objects, Events, media files or settings as changed.
</edit_result_instructions>

Return exactly one changeRow for this work item when one or more general settings change, because all general settings are shown on the same Designer panel.
Use area Logic Component.
Use target for the Logic Component Name.
Use change for one compact summary that lists all concrete general setting changes for this Logic Component, using user-facing field titles and concrete values.
Use note as an empty string unless there is useful supporting context.

If the supplied work-item context is not enough to safely prepare the edit, ask for confirmation or clarification in this work item's sub-chat instead of guessing.

Return JSON matching the EditLogicComponentGeneral result schema.

The edit action kind for this work item is UpdateLogicComponentSettings.

Return the edit actions; Designer code handles processing.

<result_schema>
{
  "$schema": "https://json-schema.org/draft/2020-12/schema",
  "title": "EditLogicComponentGeneral Result",
  "type": "object",
  "additionalProperties": false,
  "required": ["workType", "summary", "changeRows", "editActions", "validationMessages"],
  "properties": {
    "workType": {
      "type": "string",
      "const": "EditLogicComponentGeneral"
    },
    "summary": {
      "type": "string",
      "description": "Short natural first-person user-facing summary naming the Logic Component and concrete general setting values that are actually changed, for example: I changed Test Effect so Show in Game Host when game is stopped is On."
    },
    "changeRows": {
      "type": "array",
      "items": {
        "type": "object",
        "additionalProperties": false,
        "required": ["area", "target", "change", "note"],
        "properties": {
          "area": {
            "type": "string",
            "const": "Logic Component"
          },
          "target": {
            "type": "string",
            "description": "Visible target being edited, usually the Logic Component Name."
          },
          "change": {
            "type": "string",
            "description": "One compact natural-language summary listing all concrete general setting changes for this Logic Component, using user-facing field titles and concrete values."
          },
          "note": {
            "type": "string",
            "description": "Optional supporting context. Use an empty string when there is no useful extra note."
          }
        }
      }
    },
    "editActions": {
      "type": "array",
      "items": {
        "type": "object",
        "additionalProperties": false,
        "required": ["actionId", "kind", "logicComponentName", "logicComponentType", "baselineHash", "changes"],
        "properties": {
          "actionId": {
            "type": "string"
          },
          "kind": {
            "type": "string",
            "const": "UpdateLogicComponentSettings"
          },
          "logicComponentName": {
            "type": "string"
          },
          "logicComponentType": {
            "type": "string",
            "enum": ["Puzzle", "Action", "Experience", "Lock", "Switch", "Operation"]
          },
          "baselineHash": {
            "type": ["string", "null"]
          },
          "changes": {
            "type": "array",
            "minItems": 1,
            "items": {
              "type": "object",
              "additionalProperties": false,
              "required": ["field", "after"],
              "properties": {
                "field": {
                  "type": "string",
                  "enum": [
                    "estimatedDurationSeconds",
                    "manualCompletion",
                    "confirmationInstruction",
                    "absoluteDurationSeconds",
                    "showWhenGameStopped",
                    "showWhenGameRunning",
                    "triggersOnGameFail",
                    "triggersOnGameTime",
                    "triggerTimeSeconds"
                  ]
                },
                "after": {
                  "oneOf": [
                    { "type": "boolean" },
                    { "type": "number" },
                    { "type": "integer" },
                    { "type": "string" }
                  ]
                }
              }
            }
          }
        }
      }
    },
    "validationMessages": {
      "type": "array",
      "items": {
        "type": "object",
        "additionalProperties": false,
        "required": ["severity", "message"],
        "properties": {
          "severity": {
            "type": "string",
            "enum": ["Info", "Warning", "Error"]
          },
          "message": {
            "type": "string"
          }
        }
      }
    }
  }
}
</result_schema>
""";

    public static string BuildUserPrompt(string logicComponentName, string logicComponentType, string sourceText)
        => $"""
<active_work_item>
<workType>EditLogicComponentGeneral</workType>
<logicComponentName>{logicComponentName}</logicComponentName>
<logicComponentType>{logicComponentType}</logicComponentType>
<sourceText>
{sourceText}
</sourceText>
</active_work_item>

<general_settings_context>
{BuildContext(logicComponentName)}
</general_settings_context>
""";

    private static string BuildContext(string logicComponentName)
    {
        LogicComponentModel? component = FindLogicComponent(logicComponentName);
        if (component is null)
        {
            throw new InvalidOperationException(
                $"EditLogicComponentGeneral cannot execute because Logic Component '{logicComponentName?.Trim()}' was not found.");
        }

        string componentType = GetLogicComponentTypeName(component.PresentationType);
        object currentSettings = CreateCurrentSettings(component);
        string[] allowedFields = GetAllowedFields(component.PresentationType);

        if (allowedFields.Length == 0)
        {
            throw new InvalidOperationException(
                $"EditLogicComponentGeneral cannot execute for Logic Component '{component.Name}' because type '{componentType}' is not supported.");
        }

        return JsonSerializer.Serialize(new
        {
            baselineHash = CreateHash(new
            {
                name = component.Name,
                type = componentType,
                settings = currentSettings
            }),
            currentSettings,
            allowedFields,
            lockIoKnowledge = component.IsLock ? (object)AiLockIoKnowledge.Describe(component) : null,
            fieldExplanations = GetFieldExplanations(component.PresentationType)
        }, JsonOptions);
    }

    private static LogicComponentModel? FindLogicComponent(string logicComponentName)
    {
        string? normalizedName = logicComponentName?.Trim();
        if (string.IsNullOrWhiteSpace(normalizedName))
        {
            return null;
        }

        LogicComponentViewModel logicComponentViewModel = RoomDirector.Instance.LogicComponentViewModel;

        return logicComponentViewModel.ItemCollection
            .Concat(logicComponentViewModel.LockCollection)
            .Concat(logicComponentViewModel.SwitchCollection)
            .Concat(logicComponentViewModel.OperationCollection)
            .FirstOrDefault(item => string.Equals(item.Name, normalizedName, StringComparison.Ordinal));
    }

    private static object CreateCurrentSettings(LogicComponentModel component)
    {
        return component.PresentationType switch
        {
            PresentationType.Puzzle => new
            {
                estimatedDurationSeconds = component.EstimatedDurationSeconds,
                manualCompletion = component.ManualCompletion,
                confirmationInstruction = component.ConfirmationInstruction
            },
            PresentationType.Action => new
            {
                estimatedDurationSeconds = component.EstimatedDurationSeconds,
                manualCompletion = component.ManualCompletion,
                confirmationInstruction = component.ConfirmationInstruction
            },
            PresentationType.Experience => new
            {
                absoluteDurationSeconds = component.AbsoluteDurationSeconds,
                isCalculatedDuration = component.IsCalculatedDuration
            },
            PresentationType.Lock or PresentationType.Switch => new
            {
                showWhenGameStopped = component.ShowTriggerGameStopped,
                showWhenGameRunning = component.ShowTriggerGameRunning
            },
            PresentationType.Operation => new
            {
                showWhenGameStopped = component.ShowTriggerGameStopped,
                showWhenGameRunning = component.ShowTriggerGameRunning,
                triggersOnGameFail = component.TriggersOnGameFail,
                triggersOnGameTime = component.TriggersOnGameTime,
                triggerTimeSeconds = component.TriggerTime.TotalSeconds
            },
            _ => new { }
        };
    }

    private static string[] GetAllowedFields(PresentationType presentationType)
    {
        return presentationType switch
        {
            PresentationType.Puzzle => new[]
            {
                "estimatedDurationSeconds",
                "manualCompletion",
                "confirmationInstruction"
            },
            PresentationType.Action => new[]
            {
                "estimatedDurationSeconds",
                "manualCompletion",
                "confirmationInstruction"
            },
            PresentationType.Experience => new[]
            {
                "absoluteDurationSeconds"
            },
            PresentationType.Lock or PresentationType.Switch => new[]
            {
                "showWhenGameStopped",
                "showWhenGameRunning"
            },
            PresentationType.Operation => new[]
            {
                "showWhenGameStopped",
                "showWhenGameRunning",
                "triggersOnGameFail",
                "triggersOnGameTime",
                "triggerTimeSeconds"
            },
            _ => Array.Empty<string>()
        };
    }

    private static string[] GetFieldExplanations(PresentationType presentationType)
    {
        return presentationType switch
        {
            PresentationType.Puzzle => new[]
            {
                "Duration: An estimation of duration of the Puzzle just to monitor progress to be shown to the Game Host.",
                "Game Host needs to confirm Puzzle solved (manualCompletion): Require the Game Host to confirm that the Puzzle is solved.",
                "Operator instruction (optional) (confirmationInstruction): Text shown beside Confirm when manualCompletion is enabled. Empty text uses Needs manual completion. This is a general setting, separate from Solution note."
            },
            PresentationType.Action => new[]
            {
                "Duration: An estimation of duration of the Action just to monitor progress to be shown to the Game Host.",
                "Game Host needs to confirm Action (manualCompletion): Require the Game Host to confirm that the Action is completed.",
                "Operator instruction (optional) (confirmationInstruction): Text shown beside Confirm when manualCompletion is enabled. Empty text uses Needs manual completion. This is a general setting, separate from Solution note."
            },
            PresentationType.Experience => new[]
            {
                "Duration: An exact time that the Experience is active before the next component becomes active. This time can be derived from the attached Effect Sequence, but can also be longer or shorter."
            },
            PresentationType.Lock => new[]
            {
                "Show in Game Host when game is stopped: Whether the Lock is available as an interactive control while the game is stopped. Enabled by default.",
                "Show in Game Host when game is running: Whether the Lock is available as an interactive control while the game is running. Enabled by default; no progress override is needed to operate it."
            },
            PresentationType.Switch => new[]
            {
                "Show in Game Host when game is stopped: Whether the Switch is available as an interactive control while the game is stopped. Enabled by default.",
                "Show in Game Host when game is running: Whether the Switch is available as an interactive control while the game is running. Enabled by default; no progress override is needed to operate it."
            },
            PresentationType.Operation => new[]
            {
                "Show in Game Host when game is stopped: Whether the Operation is available to the Game Host when the game is stopped.",
                "Show in Game Host when game is running: Whether the Operation is available to the Game Host while the game is running.",
                "Triggers on game fail: Whether the Operation automatically starts when the game fails.",
                "Triggers on game time: Whether the Operation automatically starts at a configured game time.",
                "Trigger time: The game time at which the Operation starts when Triggers on game time is enabled."
            },
            _ => Array.Empty<string>()
        };
    }

    private static string GetLogicComponentTypeName(PresentationType presentationType)
    {
        return presentationType == PresentationType.Operation
            ? "Operation"
            : presentationType.GetEnumName();
    }

    private static string CreateHash(object value)
    {
        string text = JsonSerializer.Serialize(value);
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
