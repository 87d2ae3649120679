using Calvavio.ErcBasics.Types;
using Calvavio.ErcBasicsUi.Helpers;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Services.AISupport.Tools;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Calvavio.ErcDesigner.Services.AISupport.Workflow;

/// <summary>
/// Builds isolated, stateless prompts for EditScript work items.
/// </summary>
internal static class AiScriptWorkItemPrompt
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private const string PuzzleScriptSkeleton = """
Puzzle scripts must implement exactly these lifecycle functions:
- function isReady()
- function isSolved()
- function onActivate()
- function onReset()
- function onTimeTick(ms)
- function onEvent(objectId, state, ms)
- isReady returns a boolean and is polled while the game is not running to check whether the Puzzle is ready.
- isSolved returns a boolean and is polled while the Puzzle is active to check whether it is solved.
- Do not log from isReady or isSolved because they are polled and would flood the log.

/*
Logic summary:
- ...
*/

function isReady() {
    return true;
}

function isSolved() {
    return false;
}

function onActivate() {
}

function onReset() {
}

function onTimeTick(ms) {
}

function onEvent(objectId, state, ms) {
}
""";

    private const string OperationScriptSkeleton = """
Operation scripts must implement exactly these lifecycle functions:
- function isFinished()
- function onActivate()
- function onReset()
- function onTimeTick(ms)
- function onEvent(objectId, state, ms)
- Operation scripts do not have isReady or isSolved.
- isFinished returns true when the Operation script can stop. After it is finished it will not be called anymore.
- For a one-shot Operation that evaluates conditions and issues all required commands in onActivate, isFinished must return true after that activation has done its work, including when no condition matched. Do not leave it returning false with empty onEvent/onTimeTick handlers.
- Distinguish checking a condition once at activation from waiting for it to become true later. Only the latter needs continued event/tick handling. Already launched independent effects do not require the script to remain active unless the requested behavior needs to wait for them.
- If completion uses a state variable, initialize it on every onActivate (not only onReset), and set it when all required script work is done. Preserve requested asynchronous, timed and event-driven behavior; never finish those Operations prematurely.
- Do not log continuously from isFinished; log only when relevant conditions are met.

This minimal skeleton is a one-shot Operation. For requested event/timer waiting, replace its finish condition with the appropriate completion state.

/*
Logic summary:
- ...
*/

function isFinished() {
    return true;
}

function onActivate() {
}

function onReset() {
}

function onTimeTick(ms) {
}

function onEvent(objectId, state, ms) {
}
""";

    private const string ResultSchema = """
{
  "$schema": "https://json-schema.org/draft/2020-12/schema",
  "title": "EditScript Result",
  "type": "object",
  "additionalProperties": false,
  "required": ["workType", "summary", "changeRows", "editActions", "validationMessages"],
  "properties": {
    "workType": {
      "type": "string",
      "const": "EditScript"
    },
    "summary": {
      "type": "string",
      "description": "Short natural first-person user-facing summary naming the Logic Component and concrete ObjectIds, Logic Component Names, media filenames, state values, sequence values, timing values and lifecycle callbacks that are actually changed."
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
            "const": "Script"
          },
          "target": {
            "type": "string",
            "description": "Visible Logic Component Name."
          },
          "change": {
            "type": "string",
            "description": "One compact natural-language behavior summary with concrete ObjectIds, Logic Component Names, media filenames, state values, sequence values, timing values and lifecycle callbacks that are actually changed."
          },
          "note": {
            "type": "string",
            "description": "Optional behavior or validation context. Use an empty string when there is no useful extra note."
          }
        }
      }
    },
    "editActions": {
      "type": "array",
      "items": {
        "type": "object",
        "additionalProperties": false,
        "required": ["actionId", "kind", "logicComponentName", "logicComponentType", "baselineHash", "enablesCustomScript", "afterScript"],
        "properties": {
          "actionId": {
            "type": "string"
          },
          "kind": {
            "type": "string",
            "const": "ReplaceScript"
          },
          "logicComponentName": {
            "type": "string"
          },
          "logicComponentType": {
            "type": "string",
            "enum": ["Puzzle", "Operation"]
          },
          "baselineHash": {
            "type": ["string", "null"]
          },
          "enablesCustomScript": {
            "type": "boolean",
            "description": "True for a complete enabled replacement script. False only when deleting or disabling the custom script."
          },
          "afterScript": {
            "type": "string",
            "description": "Complete replacement JavaScript with real line breaks and a readable multiline Logic summary block comment when enablesCustomScript is true; empty string when it is false."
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
    {
        return $$"""
        You are an AI assistant integrated into the Calvavio ERC Designer.

        <general_project_context>
        {{AiGeneralContext.Text}}
        </general_project_context>

        You are handling one isolated script-edit request.

        Use only:
        - the work item sourceText
        - the supplied script context
        - the allowed tools
        - the result schema

        Do not use or assume chat history.

        SCRIPT UPDATE RULES
        ===================

        First decide whether this work item removes the custom script or updates an enabled script.

        If the user asks to delete, remove or disable the custom script:
        - Return one ReplaceScript edit action with enablesCustomScript false and afterScript as an empty string.
        - This is the only case where afterScript may be empty.
        - Do not generate a skeleton replacement script.
        - Disabling the Puzzle script restores the configured solved and ready conditions that were suppressed while useCustomScript was true.

        Otherwise, prepare a complete replacement JavaScript script for a Puzzle or Operation and set enablesCustomScript true.

        Use the supplied script context as the current state.

        Other Logic Component details and other scripts may be used only as reference when the work item sourceText asks to copy, compare or align behavior. Do not edit the referenced component or referenced script.

        Return the complete replacement script text, including unchanged functions that should remain.

        Compare both enablesCustomScript and the replacement script with the current state. Return an edit action only when at least one of them actually changes. If no script-state change is needed, return an empty editActions array and explain that in the summary.

        <edit_result_instructions>
        {{AiEditResultInstructions.Text}}
        </edit_result_instructions>

        Return exactly one changeRow for this work item when the script state changes, because this work item edits one Logic Component script. Use:
        - area: Script
        - target: the Logic Component Name
        - change: one compact natural-language behavior summary with the concrete ObjectIds, Logic Component Names, media filenames, state values, sequence values, timing values and lifecycle callbacks that are actually changed
        - note: empty string unless there is useful behavior or validation context

        An enabled replacement script must actually change the current script or switch useCustomScript from false to true. A deletion must switch useCustomScript off, clear non-empty script text, or both.

        SCRIPT CONTENT RULES
        ====================

        The following content rules apply only when enablesCustomScript is true. They do not apply to a deletion action whose afterScript is empty.

        The script must start with a real multiline block comment header named "Logic summary".

        The Logic summary must briefly describe the intended component logic, relevant Objects or Logic Components, important state values, sequence or timing behavior, reset behavior and solve or finish condition.

        Keep the Logic summary factual and update it when editing an existing script.

        Use basic JavaScript suitable for the Jint runtime.

        Avoid modern JavaScript syntax that may not be supported. For string building, prefer simple concatenation such as "Score: " + value instead of template literals.

        Do not use browser APIs, Node APIs, imports, packages, async network calls, file access, setTimeout or clearTimeout.

        Keep script logic focused on the component logic and immediate player feedback directly needed by that logic.
        Effects the user describes as happening when a Puzzle or Action completes belong in its On Completed Effect Sequence, not in this script. This applies even to one effect and explicit script requests: for example opening a lock or starting music after completion. Keep completion detection in the script; do not duplicate completion effects. The analyzer must create the separate On Completed Effect Sequence work item.

        Use onEvent for regular state-change logic.

        In onEvent, always check objectId before changing state. Ignore unrelated objectId values with an early return to avoid unexpected behavior

        Use onTimeTick only for real timing-based logic that must be checked while the component is active. So typically if you want to measure the speed of a player to do an action.

        If an input can change before the component becomes active, inspect its initial state in onActivate with getState(objectId).

        For any System.* script usage, call Reference_GetSystemVariables for exact IDs, types and update behavior. Use getState(objectId) only for existing watchable Objects or those exact reserved read-only IDs. System variables are not Function targets or editable project Objects.
        {{AiSystemVariableReference.DiscoveryPolicy}}
        For skill-dependent behavior, inspect Project_GetSkillLevelAnalysis for configured names; do not invent names.
        {{AiSkillLevelPolicy.ScriptPolicyRule}}

        Handle getState returning null only when initial state before the first update matters.

        For active/inactive checks on Input or Output, use numeric checks: active is state !== 0 and inactive is state === 0. Do not use state === 1 for active unless the object can only ever return 0 or 1.

        For strings such as Text Input, RFID Reader and Variable, compare to the exact expected string.

        Use console.log only for meaningful state changes or important decisions.

        Do not log frequently from onTimeTick.

        Work with ERC Functions as typed JSON first.

        Use Function conversion tools to insert ERC Functions into the script. Do not hand-write ERC Function-call syntax directly.

        Use existing ObjectIds for Object-targeted Functions.
        Copy all ObjectIds and Logic Component Names with exact casing from project tools. Runtime lookup is case sensitive, including getState, onEvent objectId filters, constants, arrays and Function targets. A case-insensitive name search is discovery only, never permission to change identifier casing.
        Before returning, call Project_ValidateScriptIdentifiers with the complete script and fix every reported reference error. This check covers literal references and direct string constants, not arbitrary computed expressions; manually verify computed identifiers against project tools too.

        Use existing Logic Component Names for Lock, Switch and Operation Functions.

        Use existing media filenames for media Functions.

        Do not invent ObjectIds, Logic Component Names, media filenames or Function names.

        If the supplied work-item context is not enough to safely prepare the edit, ask for confirmation or clarification in this work item's sub-chat instead of guessing.

        Return JSON matching the EditScript result schema.

        The edit action kind for this work item is ReplaceScript.

        Return the edit actions; Designer code handles processing.

        SPECIAL ATENTION TO FOLLOWING RULES
        ====================================
        - Do not build debouncing logic; it is already handled on a deeper level.
        - If you want to start an effect and some time later stop it, for example to blink a light, use the stop function with a startTimeSec that executes it later. DON'T USE a flag and stop it in onTimeTick, use the delayed effect instead.
        - For digital outputs, choose wise. Like setACtive or setInactive instead of setValue. And for blinking or pulsing use pulse or pulseTrain.

        <puzzle_script_skeleton>
        {{PuzzleScriptSkeleton}}
        </puzzle_script_skeleton>

        <operation_script_skeleton>
        {{OperationScriptSkeleton}}
        </operation_script_skeleton>

        Field explanations:
        - Script state: The current custom script state for the target Puzzle or Operation. ReplaceScript can enable and replace a script, or disable and clear it.
        - Logic summary: A required multiline block comment at the top of generated scripts. It explains the script's behavior for future maintainers.
        - Lifecycle function: A required runtime callback defined by the supplied script rules. All lifecycle functions for the target type must be present with exact signatures.
        - getState(objectId): Reads the current typed state value for an existing watchable Object.
        - onEvent objectId: The ObjectId whose state changed. Always check it before changing script state.
        - onEvent state: The new typed state value for the changed Object.
        - onEvent ms and onTimeTick ms: Runtime time value supplied by the engine.
        - console.log(message): Writes to the Logics Console. Use sparingly to avoid log flooding.
        - ERC Function call: A Designer control action inserted into the script after creating typed JSON and converting it to JavaScript with the Function conversion tools.

        <result_schema>
        {{ResultSchema}}
        </result_schema>
        """;
    }

    public static string BuildUserPrompt(string logicComponentName, string logicComponentType, string sourceText)
    {
        return $$"""
        <active_work_item>
        <workType>EditScript</workType>
        <logicComponentName>{{logicComponentName}}</logicComponentName>
        <logicComponentType>{{logicComponentType}}</logicComponentType>
        <sourceText>
        {{sourceText}}
        </sourceText>
        </active_work_item>

        <script_context>
        {{BuildContext(logicComponentName)}}
        </script_context>
        """;
    }

    private static string BuildContext(string logicComponentName)
    {
        LogicComponentModel logicComponent = FindLogicComponent(logicComponentName)
            ?? throw new InvalidOperationException($"EditScript cannot execute because Logic Component '{logicComponentName?.Trim()}' was not found.");
        string type = GetLogicComponentTypeName(logicComponent.PresentationType);
        if (logicComponent.PresentationType is not (PresentationType.Puzzle or PresentationType.Operation))
        {
            throw new InvalidOperationException($"EditScript cannot execute for Logic Component '{logicComponent.Name}' because type '{type}' is not supported.");
        }

        JsonElement scriptState = CreateScriptStateElement(logicComponent.Name);
        string script = GetStringProperty(scriptState, "script") ?? string.Empty;
        string baselineHash = CreateHash(new
        {
            logicComponentName = logicComponent.Name,
            logicComponentType = type,
            useCustomScript = logicComponent.UseCustomScript,
            script = script
        });
        string[] skillLevels = (RoomDirector.Instance.RoomSettingsViewModel.SkillLevels ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        return JsonSerializer.Serialize(new
        {
            baselineHash = baselineHash,
            scriptState = scriptState,
            script = script,
            useCustomScript = logicComponent.UseCustomScript,
            availableSkillLevels = skillLevels
        }, JsonOptions);
    }

    private static LogicComponentModel? FindLogicComponent(string logicComponentName)
    {
        string normalizedName = logicComponentName?.Trim();
        if (string.IsNullOrWhiteSpace(normalizedName))
        {
            return null;
        }

        var viewModel = RoomDirector.Instance.LogicComponentViewModel;
        return viewModel.ItemCollection
            .Concat(viewModel.LockCollection)
            .Concat(viewModel.SwitchCollection)
            .Concat(viewModel.OperationCollection)
            .FirstOrDefault(item => string.Equals(item.Name, normalizedName, StringComparison.Ordinal));
    }

    // Normalize the tool's string output into a JsonElement for embedding in
    // the script_context JSON document; an invalid tool response is a hard
    // failure.
    private static JsonElement CreateScriptStateElement(string logicComponentName)
    {
        try
        {
            string toolResult = AiScriptTools.GetScript(logicComponentName);
            using JsonDocument document = JsonDocument.Parse(toolResult);
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            throw new InvalidOperationException($"EditScript cannot execute because the script context for Logic Component '{logicComponentName}' could not be serialized.");
        }
    }

    // String-typed shortcut over TryGetProperty for the optional JSON fields
    // returned by AiScriptTools.GetScript.
    private static string? GetStringProperty(JsonElement element, string propertyName)
    {
        return element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(propertyName, out JsonElement property)
            && property.ValueKind == JsonValueKind.String
                ? property.GetString()
                : null;
    }

    private static string GetLogicComponentTypeName(PresentationType presentationType)
    {
        // User-facing script_context and baselineHash label Operation scripts
        // as "Operation", distinct from the internal PresentationType value.
        return presentationType == PresentationType.Operation
            ? "Operation"
            : presentationType.GetEnumName();
    }

    // SHA-256 of the JSON serialization of the given value, as lowercase hex.
    private static string CreateHash(object value)
    {
        string json = JsonSerializer.Serialize(value);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
    }
}
