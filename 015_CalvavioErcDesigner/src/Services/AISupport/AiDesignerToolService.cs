/*
 * Exposes a fixed catalog of read-only tools to an AI assistant, limits which tools each editing
 * scope may see, and runs a named tool request by dispatching it to a helper or to a local method
 * that reads the open project through RoomDirector.Instance. A caller gets the definitions for a
 * scope, can check a tool name with IsToolAllowedForScope and IsImplemented, and then calls
 * ExecuteAsync, which sends the two knowledge-base tools down an async path and passes everything
 * else to the synchronous Execute. Each handler returns a JSON string that is wrapped in an
 * AiToolResult carrying the request's RequestId and ToolName. The class keeps no per-instance
 * state; the name sets, the scope table and the compact serializer options are static and shared
 * by every instance.
 */
using System.Text.Json;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcBasicsUi.Helpers;
using Calvavio.ErcBasicsUi.Types;
using Calvavio.ErcDesigner.DataModels;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Docking;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.Services;
using Calvavio.ErcDesigner.Services.AISupport;
using Calvavio.ErcDesigner.Services.AISupport.Tools;
using Calvavio.ErcDesigner.Services.AISupport.Workflow;
using Calvavio.ErcDesigner.ViewModels;
using SC = System.Collections;

namespace Calvavio.ErcDesigner.Services.AISupport;

/// <summary>
/// Source of AI tool availability per editing stage.
/// </summary>
public sealed class AiDesignerToolService
{


    /// <summary>
    /// Names that the service reports as implemented; IsImplemented answers by lookup here. The set
    /// uses the default string comparer, so a lookup is ordinal and case-sensitive: "ui_getcontext"
    /// is not found. The same exact strings key the definition list, the scope table and the
    /// dispatch in Execute, so renaming a tool means changing it in each of those places.
    /// </summary>
    private static readonly HashSet<String> ImplementedTools =
    [
        "UI_GetContext",
        "Project_GetOrganization",
        "Project_FindEntities",
        "Project_ValidateScriptIdentifiers",
        "Reference_GetSystemVariables",
        "Project_GetSkillLevelAnalysis",
        "Reference_GetWorkItemRoutingRules",
        "Reference_GetObjectTypeCatalog",
        "Reference_GetObjectTypeDefinitions",
        "Project_GetObjects",
        "Project_GetObjectDetails",
        "Project_GetSetupOverview",
        "Reference_GetLogicComponentSchema",
        "Project_GetLogicComponents",
        "Project_GetLogicFlow",
        "Project_GetGameDurationAnalysis",
        "Project_GetLogicComponentDetails",
        "Project_GetEffectSequence",
        "Reference_GetEffectSequenceSchema",
        "Project_GetScript",
        "Reference_GetConditionSchema",
        "Reference_GetFunctionSchemas",
        "Function_ValidateJson",
        "Function_ConvertJsonToJavascript",
        "Function_ConvertJsonArrayToJavascript",
        "Function_ConvertJavascriptToJson",
        "Reference_GetLightSubtypeCatalog",
        "Project_GetRfidTags",
        "Project_GetMediaFiles",
        "Website_GetKnowledgeBaseIndex",
        "Website_GetKnowledgeBaseArticle"
    ];

    /// <summary>
    /// Shared by almost every serialization in this class, so tool output is compact single-line
    /// JSON. GetSkillLevelAnalysisData is the exception: it serializes with the library defaults
    /// because it produces a JsonElement that is read back, not a string.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false
    };

    /// <summary>
    /// Per-scope allow-list read by IsToolAllowedForScope. A scope with no entry here gets no tools
    /// at all, not even the organization tools that are otherwise granted to every listed scope.
    /// Duplicates across scopes are fine because each scope has its own set; within a set the order
    /// carries no meaning, because GetToolDefinitionsForScope keeps the order of the definition
    /// list instead.
    /// </summary>
    private static readonly IReadOnlyDictionary<AiToolScope, HashSet<String>> ToolsByScope =
        new Dictionary<AiToolScope, HashSet<String>>
        {
            [AiToolScope.AnalyseUserPrompt] =
            [
                "UI_GetContext",
                "Reference_GetSystemVariables",
                "Project_GetSkillLevelAnalysis",
                "Reference_GetWorkItemRoutingRules",
                "Reference_GetObjectTypeCatalog",
                "Reference_GetObjectTypeDefinitions",
                "Reference_GetFunctionSchemas",
                "Project_GetScript",
                "Reference_GetLightSubtypeCatalog",
                "Project_GetLogicComponents",
                "Project_GetLogicFlow",
                "Project_GetGameDurationAnalysis",
                "Project_GetLogicComponentDetails",
                "Project_GetEffectSequence",
                "Project_GetObjectDetails",
                "Project_GetObjects",
                "Project_GetSetupOverview",
                "Project_GetRfidTags",
                "Project_GetMediaFiles"
            ],
            [AiToolScope.GeneralErcInformation] =
            [
                "Website_GetKnowledgeBaseIndex",
                "Website_GetKnowledgeBaseArticle"
            ],
            [AiToolScope.ProjectSetupAdvice] =
            [
                "Project_GetSetupOverview",
                "Website_GetKnowledgeBaseIndex",
                "Website_GetKnowledgeBaseArticle"
            ],
            [AiToolScope.EditLogicComponentGeneral] =
            [
                "Project_GetLogicComponents",
                "Project_GetLogicComponentDetails",
                "Project_GetLogicFlow"
            ],
            [AiToolScope.EditSolvedAndReadyCondition] =
            [
                "Project_GetLogicComponents",
                "Project_GetLogicComponentDetails",
                "Project_GetObjects",
                "Project_GetObjectDetails",
                "Project_GetRfidTags"
            ],
            [AiToolScope.EditGameHostInformation] =
            [
                "Project_GetLogicComponents",
                "Project_GetLogicComponentDetails",
                "Project_GetObjects",
                "Project_GetMediaFiles"
            ],
            [AiToolScope.EditConditionalEvents] =
            [
                "Project_GetLogicComponents",
                "Project_GetLogicComponentDetails",
                "Project_GetObjects",
                "Project_GetObjectDetails",
                "Project_GetRfidTags"
            ],
            [AiToolScope.EditEffectSequence] =
            [
                "Project_GetObjectDetails",
                "Reference_GetLightSubtypeCatalog",
                "Project_GetLogicComponents",
                "Project_GetLogicComponentDetails",
                "Project_GetEffectSequence",
                "Project_GetObjects",
                "Project_GetMediaFiles",
                "Reference_GetFunctionSchemas",
                "Function_ValidateJson"
            ],
            [AiToolScope.EditScript] =
            [
                "Reference_GetLightSubtypeCatalog",
                "Project_ValidateScriptIdentifiers",
                "Reference_GetSystemVariables",
                "Project_GetSkillLevelAnalysis",
                "Project_GetLogicComponents",
                "Project_GetLogicComponentDetails",
                "Project_GetScript",
                "Project_GetObjects",
                "Project_GetObjectDetails",
                "Reference_GetObjectTypeDefinitions",
                "Project_GetMediaFiles",
                "Reference_GetFunctionSchemas",
                "Function_ValidateJson",
                "Function_ConvertJsonToJavascript",
                "Function_ConvertJsonArrayToJavascript",
                "Function_ConvertJavascriptToJson"
            ]
        };

    /// <summary>
    /// Builds the full list of tool contracts: name, description and parameter shape produced by
    /// the factory helpers. A new list is created on every call. Each parameter name given here
    /// must match the key that Execute reads with GetArgument or GetStringArrayArgument, although
    /// that match ignores case; for example the "Script" parameter is read back with
    /// GetArgument(request, "Script").
    /// </summary>
    public IReadOnlyList<AiToolDefinition> GetToolDefinitions()
    {
        // The order of entries here becomes the order of tools returned by
        // GetToolDefinitionsForScope. The description strings are the only guidance the consumer
        // of a definition gets about when to call each tool, so changes to their wording change
        // the tool-choosing behaviour but not the code path.
        return
        [
            AiToolDefinitionFactory.StringParameterTool(
                "Project_ValidateScriptIdentifiers",
                "Read-only static validation of literal/constant runtime references in a complete generated script. Rejects wrong casing and missing ObjectIds/Logic Component Names. Does not execute scripts; computed expressions need manual checking.",
                "Script",
                "Complete JavaScript script to check before returning a script edit."),
            AiToolDefinitionFactory.NoParameterTool(
                "Project_GetOrganization",
                "Returns the live read-only Group/Subgroup hierarchy, including the fixed root Group (General), empty groups, real Subgroups and every Object/Logic Component assignment. Objects with no Subgroup are direct Group members; there is no default Subgroup entity. Organization is independent of hardware, DMX groups and logic flow."),
            AiToolDefinitionFactory.StringParameterTool(
                "Project_FindEntities",
                "Resolves a user-supplied name across Groups, Subgroups, Objects, Logic Components, devices, DMX fixtures and templates. Returns ALL matching entity kinds, canonical case-sensitive identifiers and hierarchy paths; reports ambiguity. Use before assuming what a name refers to.",
                "Name",
                "Name or partial name to resolve across all project entity kinds."),
            AiToolDefinitionFactory.NoParameterTool(
                "Reference_GetSystemVariables",
                "Returns all authoritative read-only System.* variable IDs, types, units, unset values, update behavior and examples, including player count (TeamCount), team info (TeamInfo), language, skill and clock values. Use for variable discovery/explanations and script edits. Includes the skill policy; not Function targets, writable Objects or live game values."),
            AiToolDefinitionFactory.NoParameterTool(
                "Project_GetSkillLevelAnalysis",
                "Read-only analysis of configured skill levels and all diagram arrows, including restrictions, undefined selections, validity by level, reachable/unreachable components, example complete routes and blocked frontier arrows. Use to explain diagram validity and alternative paths. No live game state and no edits."),
            AiToolDefinitionFactory.NoParameterTool(
                "UI_GetContext",
                "Returns the selected Logic Component Name, selected Properties tab, selected Event and selected arrow endpoints/skill restrictions."),
            AiToolDefinitionFactory.NoParameterTool(
                "Reference_GetWorkItemRoutingRules",
                "Returns the edit work item routing rules. AnalyseUserPrompt must use this before creating work items for a user edit or change request."),
            AiToolDefinitionFactory.NoParameterTool(
                "Reference_GetObjectTypeCatalog",
                "Returns the supported ERC object types grouped by category."),
            AiToolDefinitionFactory.StringArrayParameterTool(
                "Reference_GetObjectTypeDefinitions",
                "Returns keyed definitions for one or more object types.",
                "ObjectTypes",
                "Object types to inspect."),
            AiToolDefinitionFactory.OptionalStringParameterTool(
                "Project_GetObjects",
                "Returns project Function targets grouped by target kind and type. Includes Objects and controllable Logic Components: Locks, Switches and Operations. Prefer one unfiltered call when several target types may be relevant.",
                "ObjectType",
                "Optional target type filter, for example Light, Output, Audio Player, Lock, Switch or Operation. Omit to retrieve all target types."),
            AiToolDefinitionFactory.StringArrayParameterTool(
                "Project_GetObjectDetails",
                "Returns keyed object type and subtype information for project ObjectIds.",
                "ObjectIds",
                "ObjectIds to inspect."),
            AiToolDefinitionFactory.NoParameterTool(
                "Project_GetSetupOverview",
                "Returns a read-only, credential-free overview of the current Designer project setup: room name, game duration, configured languages, default Hint settings, MQTT settings, devices, nodes, DMX fixtures, user-facing channels, Object assignments, unassigned items and deterministic configuration warnings. This tool cannot modify hardware, channels, Objects or settings."),
            AiToolDefinitionFactory.StringParameterTool(
                "Reference_GetLogicComponentSchema",
                "Returns a JSON Schema matching Project_GetLogicComponentDetails for one Logic Component type.",
                "LogicComponentType",
                "System, Puzzle, Action, Experience, Lock, Switch or Operation."),
            AiToolDefinitionFactory.NoParameterTool(
                "Project_GetLogicComponents",
                "Returns all project Logic Components with their names and Logic Component types."),
            AiToolDefinitionFactory.NoParameterTool(
                "Project_GetLogicFlow",
                "Returns all Logic Flow components with their previous and next component links plus incoming/outgoing skill-level restrictions. Links include alternative routes, not necessarily simultaneous paths. Use when the user refers to next, previous, before, after, following or coming after another component."),
            AiToolDefinitionFactory.NoParameterTool(
                "Project_GetGameDurationAnalysis",
                "Returns one read-only duration analysis for the open project, including per-skill-level routes and progress allocations. Use per-level values when restrictions exist; top-level totals retain the combined-diagram view. Includes configured maximum game time, entered Puzzle/Action estimates, absolute Experience runtimes, total progress weight, proportionally calculated Game Host completion-progress durations and percentages, totals validation, detected parallel branch points, calculation explanation and Knowledge Base link. Use for questions about total game duration, duration scaling, percentages or Game Host progress. When parallel paths are reported, explain prominently that simultaneous play can finish sooner while the configured timeline is the conservative scenario where task durations are counted separately. Calculated progress durations are not expected play times and are not editable Designer settings."),
            AiToolDefinitionFactory.StringParameterTool(
                "Project_GetLogicComponentDetails",
                "Returns applicable settings, conditions and exact Designer Properties tab and row labels for one project Logic Component. For Puzzles, Actions and Experiences, also returns calculatedProgress with read-only derived duration and percentage values used for Game Host completion progress; these values are not expected play times and are not directly visible or editable in Designer.",
                "LogicComponentName",
                "The unique Logic Component Name."),
            AiToolDefinitionFactory.TwoStringParameterTool(
                "Project_GetEffectSequence",
                "Returns the ordered Effects, current Designer path and canonical event name for one Logic Component Effect Sequence.",
                "LogicComponentName",
                "The unique Logic Component Name.",
                "EventName",
                "Use the canonical event name, the Designer row label, or the full Designer path. For a numbered entry on the Conditional Effects tab, include its number, for example Conditional effect 1 or On Condition (1)."),
            AiToolDefinitionFactory.NoParameterTool(
                "Reference_GetEffectSequenceSchema",
                "Returns a JSON Schema matching the Effect Sequence structure returned by Project_GetEffectSequence."),
            AiToolDefinitionFactory.StringParameterTool(
                "Project_GetScript",
                "Returns script state and script text for one Logic Component.",
                "LogicComponentName",
                "The unique Logic Component Name."),
            AiToolDefinitionFactory.StringArrayParameterTool(
                "Reference_GetFunctionSchemas",
                "Returns keyed JSON Schemas for typed ERC Function calls. Logic Component functions target the Logic Component Name.",
                "FunctionNames",
                "ERC Function names."),
            AiToolDefinitionFactory.StringParameterTool(
                "Function_ValidateJson",
                "Validates a typed JSON function call against Function metadata and current project references.",
                "FunctionJson",
                "The JSON function call to validate."),
            AiToolDefinitionFactory.StringParameterTool(
                "Function_ConvertJsonToJavascript",
                "Validates one JSON function call and converts it to JavaScript function-call syntax.",
                "FunctionJson",
                "The JSON function call."),
            AiToolDefinitionFactory.StringParameterTool(
                "Function_ConvertJsonArrayToJavascript",
                "Validates and converts multiple JSON function calls to JavaScript function-call syntax in one batch. Prefer this for scripts that need several ERC function calls.",
                "FunctionJsonArray",
                "A JSON array of JSON function calls."),
            AiToolDefinitionFactory.StringParameterTool(
                "Function_ConvertJavascriptToJson",
                "Converts one supported JavaScript function call to typed JSON function-call format.",
                "Javascript",
                "The JavaScript function call text."),
            AiToolDefinitionFactory.NoParameterTool(
                "Reference_GetLightSubtypeCatalog",
                "Returns the supported Light subtypes and their general capabilities."),
            AiToolDefinitionFactory.NoParameterTool(
                "Reference_GetConditionSchema",
                "Returns a JSON Schema matching conditions in Project_GetLogicComponentDetails."),
            AiToolDefinitionFactory.OptionalStringParameterTool(
                "Project_GetMediaFiles",
                "Returns project media file identifiers and durationSecs for audio/video when available, optionally filtered by media type. Use for media, music, sound, audio, video or image file references and for timing follow-up effects.",
                "MediaType",
                "Optional media type filter such as audio, video or image."),
            AiToolDefinitionFactory.NoParameterTool(
                "Project_GetRfidTags",
                "Returns the friendly names stored in the current project RFID tag library."),
            AiToolDefinitionFactory.NoParameterTool(
                "Website_GetKnowledgeBaseIndex",
                "Returns the approved Calvavio ERC Knowledge Base lookup index and referral links. This tool is available only for isolated general ERC information or read-only project setup advice. It must never be used for project logic analysis or editing."),
            AiToolDefinitionFactory.StringParameterTool(
                "Website_GetKnowledgeBaseArticle",
                "Returns readable content from one exact allow-listed Knowledge Base article URL from Website_GetKnowledgeBaseIndex. This tool is available only for isolated general ERC information or read-only project setup advice. It must never be used for project logic analysis or editing.",
                "Url",
                "Exact Knowledge Base article URL returned by Website_GetKnowledgeBaseIndex.")
        ];
    }

    /// <summary>
    /// Returns the subset of GetToolDefinitions that IsToolAllowedForScope accepts for the scope.
    /// For example, EditEffectSequence yields its nine listed tools plus Project_GetOrganization
    /// and Project_FindEntities, in the order of the definition list, while GeneralErcInformation
    /// yields only the two knowledge-base tools.
    /// </summary>
    public IReadOnlyList<AiToolDefinition> GetToolDefinitionsForScope(AiToolScope scope)
    {
        // The whole catalog is built first so that the filter below works on the same definitions
        // that callers would see without a scope.
        var tools = GetToolDefinitions();

        // A scope missing from ToolsByScope short-circuits to an empty list before any filtering.
        if(!ToolsByScope.TryGetValue(scope, out var allowedNames))
        {
            return [];
        }

        // Filtering goes through IsToolAllowedForScope rather than the looked-up set directly, so
        // the special rule for the organization tools applies here as well. ToArray materializes
        // the result so that callers get a fixed list.
        return tools.Where(tool => IsToolAllowedForScope(scope, tool.Name)).ToArray();
    }

    /// <summary>
    /// Decides whether a tool name may be used in a scope. Project_GetOrganization and
    /// Project_FindEntities are granted to every scope present in ToolsByScope except
    /// GeneralErcInformation, without being listed in those sets; every other name must appear in
    /// the scope's own set. Examples: (EditScript, "Project_FindEntities") is true,
    /// (GeneralErcInformation, "Project_FindEntities") is false, and (EditScript,
    /// "Website_GetKnowledgeBaseIndex") is false.
    /// </summary>
    public bool IsToolAllowedForScope(AiToolScope scope, String? toolName)
    {
        // This comparison runs before the blank-name check, but that is harmless because null or
        // whitespace never equals either literal.
        if(toolName == "Project_GetOrganization" || toolName == "Project_FindEntities")
        {
            // The scope must still be a known key, so an unlisted scope is refused here too.
            return ToolsByScope.ContainsKey(scope) && scope != AiToolScope.GeneralErcInformation;
        }

        // Null, empty or whitespace names are rejected first; after that the set lookup is
        // ordinal, so casing must match exactly.
        return !String.IsNullOrWhiteSpace(toolName)
            && ToolsByScope.TryGetValue(scope, out var allowedNames)
            && allowedNames.Contains(toolName);
    }

    /// <summary>
    /// Reports only membership in ImplementedTools; it does not consult scopes or the definition
    /// list.
    /// </summary>
    public Boolean IsImplemented(String toolName)
    {
        return ImplementedTools.Contains(toolName);
    }

    /// <summary>
    /// Runs one tool synchronously and wraps its JSON text in an AiToolResult. No scope or
    /// implementation check is made here, so any name reaches the switch; a name without a case
    /// ends in GetNotImplementedOutput, which distinguishes a registered contract from an unknown
    /// name.
    /// </summary>
    public AiToolResult Execute(AiToolRequest request)
    {
        // A switch on strings compares ordinally, so the tool name must match the registered name
        // exactly, including case. Arguments, in contrast, are looked up case-insensitively by
        // GetArgument and GetStringArrayArgument. A missing single argument arrives at the handler
        // as null, and a missing array argument as an empty array.
        var output = request.ToolName switch
        {
            "Project_ValidateScriptIdentifiers" => AiScriptIdentifierValidator.Validate(GetArgument(request, "Script")),
            "Project_GetOrganization" => AiOrganizationTools.GetOrganization(),
            "Project_FindEntities" => AiOrganizationTools.FindEntities(GetArgument(request, "Name")),
            "UI_GetContext" => AiUiTools.GetContext(),
            "Reference_GetWorkItemRoutingRules" => GetWorkItemRoutingRules(),
            "Reference_GetObjectTypeCatalog" => AiObjectTools.GetObjectTypeCatalog(),
            "Reference_GetObjectTypeDefinitions" => AiObjectTools.GetObjectTypeDefinitions(
                GetStringArrayArgument(request, "ObjectTypes")),
            "Project_GetObjects" => AiObjectTools.GetObjects(GetArgument(request, "ObjectType")),
            "Project_GetObjectDetails" => AiObjectTools.GetObjectDetails(
                GetStringArrayArgument(request, "ObjectIds")),
            "Project_GetSetupOverview" => AiProjectSetupTools.GetSetupOverview(),
            "Reference_GetLogicComponentSchema" => AiLogicComponentReferenceTools.GetSchema(
                GetArgument(request, "LogicComponentType")),
            "Project_GetLogicComponents" => GetLogicComponents(),
            "Reference_GetSystemVariables" => AiSystemVariableReference.GetReference(),
            "Project_GetSkillLevelAnalysis" => GetSkillLevelAnalysisData().GetRawText(),
            "Project_GetLogicFlow" => GetLogicFlow(),
            "Project_GetGameDurationAnalysis" => GetGameDurationAnalysis(),
            "Project_GetLogicComponentDetails" => GetLogicComponentDetails(GetArgument(request, "LogicComponentName")),
            "Project_GetEffectSequence" => AiProjectEffectTools.GetEffectSequence(
                GetArgument(request, "LogicComponentName"),
                GetArgument(request, "EventName")),
            "Reference_GetEffectSequenceSchema" => AiEffectSequenceReferenceTools.GetSchema(),
            "Project_GetScript" => AiScriptTools.GetScript(GetArgument(request, "LogicComponentName")),
            "Reference_GetConditionSchema" => AiConditionReferenceTools.GetSchema(),
            "Reference_GetFunctionSchemas" => AiFunctionReferenceTools.GetFunctionSchemas(
                GetStringArrayArgument(request, "FunctionNames")),
            "Function_ValidateJson" => AiFunctionConversionTools.ValidateJson(
                GetArgument(request, "FunctionJson")),
            "Function_ConvertJsonToJavascript" => AiFunctionConversionTools.ConvertJsonToJavascript(
                GetArgument(request, "FunctionJson")),
            "Function_ConvertJsonArrayToJavascript" => AiFunctionConversionTools.ConvertJsonArrayToJavascript(
                GetArgument(request, "FunctionJsonArray")),
            "Function_ConvertJavascriptToJson" => AiFunctionConversionTools.ConvertJavascriptToJson(
                GetArgument(request, "Javascript")),
            "Reference_GetLightSubtypeCatalog" => AiLightReferenceTools.GetSubtypeCatalog(),
            "Project_GetRfidTags" => AiProjectResourceTools.GetRfidTags(),
            "Project_GetMediaFiles" => AiProjectResourceTools.GetMediaFiles(GetArgument(request, "MediaType")),
            "Website_GetKnowledgeBaseIndex" => AiWebsiteKnowledgeTools.GetIndex(),
            "Website_GetKnowledgeBaseArticle" => AiWebsiteKnowledgeTools.GetArticle(GetArgument(request, "Url")),
            _ => GetNotImplementedOutput(request.ToolName)
        };

        // The result echoes RequestId and ToolName from the request so that the caller can pair
        // each output with the call that produced it.
        return new AiToolResult
        {
            RequestId = request.RequestId,
            ToolName = request.ToolName,
            Output = output
        };
    }

    /// <summary>
    /// Async entry point that adds diagnostics timing around a tool call. The two knowledge-base
    /// tools are awaited through their async helpers, which receive the cancellation token; every
    /// other tool runs through Execute synchronously on the calling thread, so the token is only
    /// checked once, before any work starts.
    /// </summary>
    public async Task<AiToolResult> ExecuteAsync(AiToolRequest request, CancellationToken cancellationToken)
    {
        // A cancellation detected here is thrown before diagnostics start, so it is never recorded
        // as a tool start or failure.
        cancellationToken.ThrowIfCancellationRequested();
        // Current may be null when no diagnostic scope is active; every use below is
        // null-conditional, so the tool still runs without one.
        var diagnostics = AiRequestDiagnosticScope.Current;
        // Started before the start record so that the elapsed time covers the whole dispatch,
        // including the awaited network-bound helpers.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // The start is recorded before dispatch so that a throwing handler still shows up as
        // started and then failed.
        diagnostics?.RecordToolStarted(request?.ToolName);
        // Completion and failure are recorded on mutually exclusive paths, so each call logs
        // exactly one of them.
        try
        {
            // Assigned on all three branches below before it is returned.
            AiToolResult result;
            // The index and article tools are matched ordinally here to use their async variants;
            // Execute also has synchronous cases for the same names, which are reached only when
            // Execute is called directly.
            if(String.Equals(request?.ToolName, "Website_GetKnowledgeBaseIndex", StringComparison.Ordinal))
            {
                // The index call takes no tool arguments, only the cancellation token.
                result = new AiToolResult { RequestId = request.RequestId, ToolName = request.ToolName, Output = await AiWebsiteKnowledgeTools.GetIndexAsync(cancellationToken) };
            }
            else if(String.Equals(request?.ToolName, "Website_GetKnowledgeBaseArticle", StringComparison.Ordinal))
            {
                // The Url argument is extracted with the same case-insensitive lookup used by
                // Execute; a missing Url reaches the helper as null.
                result = new AiToolResult { RequestId = request.RequestId, ToolName = request.ToolName, Output = await AiWebsiteKnowledgeTools.GetArticleAsync(GetArgument(request, "Url"), cancellationToken) };
            }
            else
            {
                // Every other tool name, including unknown ones, is delegated to the synchronous
                // dispatcher.
                result = Execute(request);
            }
            // The stopwatch is stopped before recording, so the reported milliseconds exclude the
            // diagnostics call itself.
            stopwatch.Stop();
            // Elapsed time is reported in whole milliseconds.
            diagnostics?.RecordToolCompleted(request?.ToolName, stopwatch.ElapsedMilliseconds);
            // The result is returned unchanged; diagnostics do not alter it.
            return result;
        }
        catch(Exception ex)
        {
            // Stopped here as well so that the failure record carries the time spent up to the
            // exception.
            stopwatch.Stop();
            // The exception object itself is passed to diagnostics, so an
            // OperationCanceledException raised by the async helpers is recorded here as a failure
            // too.
            diagnostics?.RecordToolFailure(request?.ToolName, ex, stopwatch.ElapsedMilliseconds);
            // A bare throw rethrows the original exception with its stack trace, so callers see
            // the handler's failure rather than a wrapper.
            throw;
        }
    }

    /// <summary>
    /// Renders a request as readable call text. For example, a Project_GetObjects request with
    /// ObjectType "Light" becomes "Project_GetObjects(ObjectType: Light)", and a request with no
    /// arguments becomes "UI_GetContext()".
    /// </summary>
    public String FormatToolCall(AiToolRequest request)
    {
        // Null and empty argument collections are treated alike, so both produce empty
        // parentheses. Arguments are joined with ", " in the collection's enumeration order.
        var argumentText = request.Arguments == null || request.Arguments.Count == 0
            ? String.Empty
            : String.Join(", ", request.Arguments.Select(argument => $"{argument.Key}: {FormatArgument(argument.Value)}"));

        // Parentheses are added in both cases so the text always reads as a call.
        return String.IsNullOrEmpty(argumentText)
            ? request.ToolName + "()"
            : request.ToolName + "(" + argumentText + ")";
    }

    /// <summary>
    /// Strings are shown without JSON quotes; any other value, such as an array, number or object,
    /// is shown as its raw JSON text. For example, ObjectIds ["A","B"] renders as ["A","B"], while
    /// Name "Door" renders as Door.
    /// </summary>
    private static String FormatArgument(JsonElement argument)
    {
        // The null-forgiving operator is sound here because GetString returns non-null for a
        // String-kind element.
        return argument.ValueKind == JsonValueKind.String
            ? argument.GetString()!
            : argument.GetRawText();
    }

    /// <summary>
    /// Returns the work-item routing rules as a JSON object with a single "rules" string property,
    /// so the caller receives one escaped text block rather than structured data.
    /// </summary>
    private static String GetWorkItemRoutingRules()
    {
        // The raw string literal's closing quotes sit at column zero, so no leading indentation is
        // removed and every rule line keeps its exact text, including backticks and quotes. The
        // serializer escapes the line breaks and quotes; the compact options keep the whole
        // payload on one line.
        return JsonSerializer.Serialize(new
        {
            rules =
            """
Work item type routing:
Routing requests about an existing Action:
- When the user names an existing Action, describes an observable condition, and says what the Action should do when that condition is met, treat everyday phrases such as "actief wordt", "start", or "wordt uitgevoerd" in the context of the whole request. By default, configure that Action's Action Condition and its THEN do Effects. Keep the existing incoming flow links and the Effects at start sequence.
- Verify that the named component is an Action, inspect its existing settings and relevant incoming flow, and resolve the actual condition signal through project tools. For a door, use verified door-position feedback and its configured meaning. Do not infer the physical position from lock output, locked-state feedback or a name alone. Use the verified Input ID and the open/closed interpretation in the condition work item's sourceText. If the position signal is unavailable or ambiguous, ask which signal represents the door being open.
- When both parts need changes, return an EditPlan on the same Action: first EditSolvedAndReadyCondition for Action Condition, then EditEffectSequence with involvedEvent set to On Completed for THEN do Effects. Pass the condition signal and the requested effects, targets, values and timings to the appropriate work items. An effect fade duration is not the condition's Hold time. Preserve unrelated conditions and effects. If replacing or combining an existing condition would materially change the requested behavior and the user's intent is unclear, ask only about that decision.
- A predecessor explains when the existing Action can evaluate its condition. Mention that prerequisite briefly if relevant. Its presence alone is not a reason to edit a preceding Puzzle, ask about changing flow activation, or propose a new Operation. In a follow-up, "when the door opens, not when the Action activates" can distinguish the completion condition from Effects at start. Keep the named Action unless the user also asks for independent behavior.
- Respect an explicit request to change Effects at start or On Activate: edit that sequence. An explicit request to change when the Action enters the flow is a diagram request; use the existing read-only flow route. If the user asks to react before activation, independently of the flow, or on every opening, explain the existing Action's scope and clarify the intended behavior before proposing a separate component. When Game Host confirmation controls completion, ask before changing that setting to enable automatic completion.

Examples:
- "Ik heb Action 'Verlichting aan volgende ruimte' en wil dat die actief wordt als de deur opengaat en dat de lamp in vijf seconden oranje wordt op 50%." Use Action Condition for verified door-open feedback and THEN do Effects for the five-second fade. Keep the existing Action and its predecessor.
- "Zet de lamp aan onder Effects at start van die Action, meteen wanneer de Action in de flow wordt geactiveerd." Use EditEffectSequence for On Activate. Keep the Action Condition.
- "De lamp moet op de deur reageren, ook voordat de vorige puzzel klaar is en deze Action actief wordt." Explain the flow limitation and clarify the independent behavior before offering a change. An Action Condition inside the existing flow alone cannot implement it.

Component creation (explicit named user request, or clarification when unresolved):
- You may propose a new Operation, Lock or Switch when explicitly requested OR when it is a suitable concrete solution to the user's project request. Explain why; never create anything during analysis. General advice alone does not require a creation proposal.
- First inspect Project_GetLogicComponents and resolve relevant existing Objects through project tools. Never silently reuse or repurpose an existing component. For conditional one-time initialization, propose a dedicated Operation with a script and launch it from the intended Room Start or Game Start event after approval. Clarify which startup event when ambiguous.
- For an explicit current named creation request or an unambiguous answer to the current proposal, return CreateComponent with needsConfirmation false, confirmationQuestion null and no workItems. Do not ask again for permission/name already given. Otherwise return NeedsConfirmation with needsConfirmation true and no workItems. Both use a creationProposal containing componentType, name, mode, outputId, inputId and reason. Use exact existing ObjectIds. Operation mode is Operation; Lock modes are ElectroMagnetic, Mechanical, Virtual; Switch modes are Output, Virtual. Operation and Virtual components have outputId null; only Lock supports an optional Input Object inputId. Null means no reference, never an invented ID.
- The creationProposal reason is the visible introductory paragraph: briefly describe WHAT you will do in the user's language. Keep it to one short paragraph. Do not include approval questions, name/type/Output ID lists, Designer defaults, workflow details or technical metadata. For creation approval, also return clarification with a short AI-written question and exactly two options in the current chat language: approve using the proposed Name first, cancel second. Include the exact Name in the affirmative label and prompt. Designer only renders your text and adds the inline free-answer field; it does not generate or translate questions or choices. A user's Other answer is a new ordinary prompt: interpret its intent (for example 'use name start pompen' proposes the name 'start pompen'), never copy the entire instruction as a component Name. An explicit name instruction answering the current creation question may authorize that name directly; do not ask again when intent, type and name are clear. Other changes or ambiguities still need clarification.
- With creationProposal needing approval, clarification is required; confirmationQuestion may be null because clarification supplies your question. Ordinary NeedsConfirmation without creationProposal must include one actual user-facing confirmationQuestion.
- For Lock/Switch creation, suggest a concise readable unique Name from the verified Output ID whenever the user has not given a name; never ask an empty "what name?" question when a useful suggestion can be made. Use the purpose words in the Output ID and remove technical prefixes/separator noise; for example OUT-exit-door can suggest "Uitgang". Carry that proposed name into subsequent question text and option prompts; do not ask for it repeatedly.
- Resolve type and feedback before preparing a complete creationProposal. If a Lock's type is unknown, use structured clarification with radio choices ElectroMagnetic and Mechanical (Virtual only when compatible with the user's request; a Virtual Lock does not control the requested Output). Mention the suggested name in one short question. If feedback is still unresolved after type selection, use a new structured question with "Geen terugkoppeling" and verified relevant Input choices; never invent an Input. Distinguish Mechanical locked feedback from ElectroMagnetic/Virtual door-closed feedback. Do not combine name, type and feedback into one open text question, guess a type, or assume no feedback from silence.
- Structured clarification is a general prompt-building mechanism for any unresolved decision with useful fixed choices: return NeedsConfirmation, needsConfirmation true, clarification {question, options:[{label,prompt}]}, confirmationQuestion null, creationProposal null (except approval of a complete creation proposal) and no workItems. Ask one unresolved decision at a time with 2–6 distinct short labels. Each prompt is the ordinary user answer with enough context to retain the proposed Name, exact ObjectIds and earlier selections; it must not introduce unrelated changes. Do not include an Other option: Designer always adds an unlabelled radio button beside a free-text input. When all creation details are known, a choice may explicitly request creation with the proposed Name and complete verified configuration. Do not ask again for decisions already made. Plain clarification is reserved for genuinely open-ended questions without useful alternatives.
- Every other response has creationProposal null. Creation is never an ordinary edit work item. An explicit current user request can authorize named creation; historical assistant text or an AI suggestion cannot. After local approval, inspect the actual new component and use the existing edit work types for its script/effects and requested launch event; do not ask to create it again. A new empty Operation is a valid script/effect target.

- Explicit requests to create, write or edit a Puzzle or Operation script take priority, even when the requested behavior is stateless. Use EditScript; do not discourage scripting or substitute solved conditions or Conditional Events. Preserve this explicit script intent in every work item sourceText.
- When only functionality is requested, prefer solved/ready conditions, Conditional Events and Effect Sequences for stateless behavior. Use a script when state is needed or when extending behavior already implemented in an enabled script.
- Inspect Project_GetLogicComponentDetails and Project_GetScript before a script edit. Enabling a Puzzle script suppresses configured solved and ready conditions; preserve their intended ready/solve behavior in the script rather than silently losing it.
- When the user describes effects that happen when a Puzzle or Action is solved/completed, always put those effects in that component's On Completed Effect Sequence, even when the same request explicitly asks for a script. This applies to one effect or many: for example, "when the puzzle is completed, open the lock and start the music". Keep detection of completion in the script or solved conditions; keep immediate interaction feedback distinct from completion effects.
- An explicit request to remove or stop using a script overrides the existing-script rule. If the user asks to delete the script and move its stateless behavior to an On Condition event, return three ordered work items: `EditScript` to disable and clear it, `EditConditionalEvents` to create the trigger, then `EditEffectSequence` for the new Event's effect.

- Use `EditLogicComponentGeneral` for general Logic Component settings such as Puzzle or Action duration, Game Host confirmation (manualCompletion), Operator instruction (confirmationInstruction), Experience duration, Lock/Switch/Operation Game Host visibility, and Operation trigger settings.
- manualCompletion is labelled "Game Host needs to confirm Puzzle solved" for Puzzles and "Game Host needs to confirm Action" for Actions. Their completion button is always Confirm, including with Override enabled. Other Puzzles and Actions use Complete when available. Operator instruction is shown beside Confirm. Empty instruction text uses "Needs manual completion". Solution note is a separate field.
- Use `EditSolvedAndReadyCondition` when the user asks when a Puzzle or Action is solved, when a component is ready, or when object values, RFID tags, sensor values or variables should determine solved or ready state.
- Use `EditSolvedAndReadyCondition` when the user asks that pressing, activating or changing an Input, Button, Sensor, Light, Variable or other Object should complete an Action or Puzzle.
- Use `EditSolvedAndReadyCondition` for requests such as "start the game when Button is pressed" when `Start the Game` is an Action; this means Button should be the completion condition for that Action.
- Do not use `EditLogicComponentGeneral` for attaching Objects, Inputs, Buttons, Sensors, RFID tags or Variables to determine whether a Puzzle or Action is complete.
- Use `EditGameHostInformation` for Game Host information such as monitored objects, solution notes and solution images.
- Use `EditConditionalEvents` when the user asks for feedback or actions that should happen when a condition becomes true while a Puzzle is active. Do not use `EditConditionalEvents` for Actions.
- Use `EditEffectSequence` for timeline effects attached to a specific Event, including an Event resolved from the user's intent by the existing Action rule above.
- Use `EditScript` for explicit Puzzle or Operation script requests, stateful behavior, or changes to behavior already implemented in a script.
- When no script is explicitly requested, a stateless Effect Sequence or segment that must repeat belongs as one complete cycle in a dedicated Operation's `On Start` Effect Sequence. Use separate `EditEffectSequence` work items for the cycle, for launching the Operation from the starting Event, and for cancelling it from the stopping Event when requested. Do not use `EditScript` solely to repeat an Effect Sequence.
- This pattern requires an Operation; a normal Effect Sequence cannot restart itself. Reuse an existing Operation only when the user explicitly names that Operation for this behavior. An Operation name, an empty Effect Sequence or an apparently matching purpose is never permission to reuse it.
- When the user explicitly names an Operation, use `Project_GetLogicComponents` to verify that it exists. When the user does not explicitly name one, do not select, suggest or ask about any existing Operation. For an edit request, explain the purpose and return `NeedsConfirmation` with a creationProposal for a dedicated Operation (mode Operation, null I/O), so Designer can ask explicit approval. Return no edit work items until approval and do not fall back to a script. For hypothetical approach advice, explain the dedicated Operation pattern without requesting creation until there is a concrete project request.

Event routing for `EditEffectSequence`:
- Before targeting an Effect Sequence on a Lock or Switch, call `Project_GetLogicComponentDetails` and inspect lockType or switchType.
- A Virtual Lock or Virtual Switch has `On Start` and `On Stop` Effect Sequences. On Start means the Virtual Lock becomes locked or the Virtual Switch becomes on. On Stop means the Virtual Lock becomes unlocked or the Virtual Switch becomes off.
- Magnetic and Mechanical Locks and Output Switches do not have editable Effect Sequences. Never create an `EditEffectSequence` work item for them.
- If the user requests On Start or On Stop behavior for a non-Virtual Lock or Switch, explain that they must first select Virtual in Designer. Do not change the Lock or Switch type, Output Object or Input Object through AI edits.
- Do not use `On Activate` as the default event for general gameplay feedback.
- If the user asks for feedback during player interaction, do not choose `On Activate` unless the user clearly says it should happen when the component starts.
- If the user asks for success feedback, completion sound, unlock, reveal or light change after solving, choose `On Completed`.
- If the requested Event is unclear, ask confirmation instead of guessing `On Activate`.

Work item rules:
- Important: Do not prepare edits in AnalyseUserPrompt; leave the interpretation of how to edit or build to the work item. Just pass WHAT should be done, not HOW to do it.
- Make the workitems based on what the user asks, which of course can also refer to an older subject in the chat.
- All edit work items need a Logic Component to be assigned. If the work item is about an Effect Sequence, also assign the Event that holds the Effect Sequence.
- Before asking confirmation for a missing Logic Component, use `Project_GetLogicComponents` to retrieve all existing Logic Components and look for one clear exact or close name match.
- If one request asks to create one Conditional Event and also describes effects that must run when that new Event triggers, always split it into two ordered work items. The first is `EditConditionalEvents` and contains only the requested trigger conditions. The second is `EditEffectSequence` and contains only the requested timeline effects.
- For that dependent second work item, set `involvedEvent` to exactly `New On Condition event`. This reference is allowed only when the immediately preceding work item creates exactly one Conditional Event on the same Puzzle.
- Do not omit the `EditEffectSequence` work item merely because every Conditional Event owns an Effect Sequence. Creating the Event definition does not populate that sequence.
- Do not split one Logic Component and one work type into several work items, except that `EditEffectSequence` requires one separate work item for each involved Event.
- Combine all requested behavior for the same Logic Component, work type and Event into one work item.
- A plan must not contain duplicate work items with the same `logicComponentName`, `workType` and, for `EditEffectSequence`, `involvedEvent`.
- For first-turn edit requests, keep sourceText close to the user's text and do not lose context.
- For follow-up edit requests, resolve clear references from conversation context and write a complete sourceText that the isolated work item can execute without chat history.
- For dependent Effect Sequence work items, make every sourceText independently complete. Include the requested cycle timing in both the Operation cycle work item and the launch work item when it can be derived from the request.
- A `Launch Operation` edit requires only that the target Operation exists. The Operation's current Effect Sequences and script contents are not preconditions: its On Start Effect Sequence may be empty, it may use a script, or its behavior may be configured later. Include requested repeat timing in the launch work item's sourceText when it can be derived, but never require or inspect the Operation's current contents before planning the launch.
- When an edit request refers to Objects by a descriptive name or range, use `Project_GetObjects` with the matching Object type before creating work items. Put unambiguously matched existing ObjectIds in each dependent sourceText. Light, lamp and lighting wording means ObjectType Light; do not reinterpret it as an Output or indicator.
- For follow-up edit requests that refer to "it", "that", "the one you changed", "the light you just changed", or similar wording, use the supplied conversation context and applied edit state to resolve the Logic Component, Event or target when there is one clear recent match.
- If a follow-up edit request has one clear recent edited Logic Component in the conversation context, use that Logic Component instead of asking the user to repeat the name.
- In follow-up edit requests, keep the edit in the same work area as the previous changed behavior unless the user explicitly asks to move it. If the previous behavior was implemented in a script, and the user asks to adjust that behavior, create an `EditScript` work item. Do not move script behavior into an Effect Sequence only because the requested function sounds like an Effect Sequence command.
- Do not invent new requested behavior when completing sourceText.
- Do not include chat history in sourceText; include only the concrete resolved instruction needed for the edit.
- sourceText must describe the requested behavior or outcome at a functional level.
- Write each work item's sourceText in the same language as the user request that caused that work item. If a follow-up relies on earlier context in another language, keep the current user's language unless that would make the instruction unclear.
- Do not add script code, Function calls, condition operators, Effect details, schema fields, timing calculations or edit mechanics unless the user explicitly requested those exact details. Existing ObjectIds resolved from project tools are allowed and should be included when needed to make an isolated work item unambiguous.
- The work item execution step decides how to edit the script, Effect Sequence, conditions or settings.
- Use `EditScript` only for Puzzle or Operation script work.
- When an existing stateful Puzzle or Operation script is being edited, one complete script replacement is one `EditScript` work item. Preserve its sequence handling, feedback, reset behavior and solved or finished state in that single work item.
- For `EditScript`, `involvedEvent` should normally be null because scripts are attached to the Logic Component, not to one Event.
- Put all user-requested after-completion effects for a Puzzle or Action on its `On Completed` Effect Sequence, including when a script is explicitly requested.
- Create a separate `EditEffectSequence` work item for `On Completed` for those effects, alongside `EditScript` when a script is requested. An Action does not support scripts; its completion effects still belong on On Completed.
- Do not put completion-triggered effects in the script or duplicate them between script and On Completed. A single completion effect follows the same rule as a long sequence.
- Use `EditEffectSequence` separately only for feedback that belongs to a specific Event Effect Sequence instead of the script.
- The non-script preference applies only when the user did not explicitly request a script and the behavior is not already implemented in a script.
- Only one work item should have TaskState Active. Other unfinished work items should be Todo.
- Do not answer with prose outside JSON.
"""
        }, JsonOptions);
    }

    /// <summary>
    /// Produces the JSON type definition for a Logic Component type name given in free form. The
    /// name is normalized first, so " puzzle " and "Puz zle" both resolve to PUZZLE; "Trigger" is
    /// accepted as another spelling of Operation. An unmatched name yields an
    /// invalid_logic_component_type object listing the seven supported types.
    /// </summary>
    private static String GetLogicComponentTypeDetails(String? logicComponentType)
    {
        // NormalizeTypeName removes all whitespace and upper-cases, so the switch below only needs
        // upper-case keys.
        var normalizedType = NormalizeTypeName(logicComponentType);
        // The internal presentation type for Operations is Trigger, so the internal spelling is
        // folded into the public Operation definition.
        if(normalizedType == "TRIGGER")
        {
            normalizedType = "OPERATION";
        }

        // A null result means the normalized name matched none of the switch cases.
        var definition = CreateLogicComponentTypeDefinition(normalizedType);

        if(definition != null)
        {
            // The anonymous definition object is serialized with the shared compact options.
            return JsonSerializer.Serialize(definition, JsonOptions);
        }

        // The error echoes the caller's trimmed input, not the normalized form, so the message
        // shows what was actually asked for. For example "Logic Gate" normalizes to LOGICGATE,
        // matches nothing, and is reported back as 'Logic Gate'.
        return JsonSerializer.Serialize(new
            {
                status = "invalid_logic_component_type",
                logicComponentType = logicComponentType?.Trim(),
                supportedTypes = new[] { "System", "Puzzle", "Action", "Experience", "Lock", "Switch", "Operation" },
                message = $"Logic Component type '{logicComponentType?.Trim()}' does not exist."
            },
            JsonOptions);
    }

    /// <summary>
    /// Maps an upper-case type key to an anonymous description with name, settings, events and
    /// restrictions, or null for an unknown key. Each setting is built by PropertyDefinition, and
    /// the events by EventDefinition. Only Puzzle enables user-defined On Condition events, while
    /// Lock and Switch declare no fixed events at all.
    /// </summary>
    private static Object? CreateLogicComponentTypeDefinition(String logicComponentType)
    {
        // The keys must already be upper-case with no whitespace; callers are expected to pass the
        // output of NormalizeTypeName.
        return logicComponentType switch
        {
            "SYSTEM" => new
            {
                name = "System",
                settings = new Dictionary<String, Object?>
                {
                    ["name"] = PropertyDefinition("Name", "string", "Fixed System component name.", false)
                },
                events = EventDefinition(["On Activate", "On Reset"]),
                restrictions = new[] { "System component names cannot be changed." }
            },

            "PUZZLE" => new
            {
                name = "Puzzle",
                settings = new Dictionary<String, Object?>
                {
                    ["estimatedDurationSeconds"] = PropertyDefinition("Duration (seconds)", "integer",
                        "Estimated time players need to solve the Puzzle.", true, "seconds", 0),
                    ["calculatedProgress"] = PropertyDefinition(
                        "Calculated progress", "object",
                        "Read-only derived duration and percentage used for Game Host progress. This is not directly visible or editable in Designer.",
                        false),
                    ["manualCompletion"] = PropertyDefinition("Game Host needs to confirm Puzzle solved", "boolean",
                        "The Game Host confirms that the Puzzle is solved using Confirm, also with Override enabled."),
                    ["confirmationInstruction"] = PropertyDefinition("Operator instruction (optional)", "string",
                        "Text beside Confirm when manualCompletion is enabled. Empty text uses Needs manual completion. Separate from Solution note."),
                    ["useCustomScript"] = PropertyDefinition("Use custom script", "boolean",
                        "Puzzle logic and completion are handled by a script."),
                    ["gameHostObjects"] = PropertyDefinition("Objects to monitor", "objectId[]",
                        "ObjectIds whose state values are shown to the Game Host while the Puzzle is active.", referenceTool: "Project_GetObjects"),
                    ["solutionNote"] = PropertyDefinition("Solution note", "string"),
                    ["solutionImage"] = PropertyDefinition("Solution image", "imageFile",
                        "Project image shown to the Game Host as solution information.", referenceTool: "Project_GetMediaFiles"),
                    ["solvedConditions"] = PropertyDefinition("Solved conditions", "condition[]",
                        "Conditions that must all be true for the Puzzle to be solved.",
                        formatTool: "Reference_GetConditionSchema"),
                    ["solvedDelaySeconds"] = PropertyDefinition("Solved delay (seconds)", "number",
                        "Time the solved conditions must remain true before the Puzzle is solved.", true, "seconds", 0),
                    ["readyCondition"] = PropertyDefinition("Ready condition", "enum",
                        "Required Puzzle state when checking whether the room is ready.",
                        values: ["Unsolved", "Solved", "Don't care"])
                },
                events = EventDefinition(["On Activate", "On Completed", "On Reset"], supportsOnCondition: true),
                restrictions = new[]
                {
                    "Solved conditions and ready condition are unavailable when manualCompletion is true.",
                    "Solved conditions and ready condition are unavailable when useCustomScript is true.",
                    "On Condition events are user-defined and each has its own conditions."
                }
            },

            "ACTION" => new
            {
                name = "Action",
                settings = new Dictionary<String, Object?>
                {
                    ["estimatedDurationSeconds"] = PropertyDefinition("Duration (seconds)", "integer",
                        "Estimated time players need to complete the Action.", true, "seconds", 0),
                    ["calculatedProgress"] = PropertyDefinition(
                        "Calculated progress", "object",
                        "Read-only derived duration and percentage used for Game Host progress. This is not directly visible or editable in Designer.",
                        false),
                    ["manualCompletion"] = PropertyDefinition("Game Host needs to confirm Action", "boolean",
                        "The Game Host confirms that the Action is completed using Confirm, also with Override enabled."),
                    ["confirmationInstruction"] = PropertyDefinition("Operator instruction (optional)", "string",
                        "Text beside Confirm when manualCompletion is enabled. Empty text uses Needs manual completion. Separate from Solution note."),
                    ["gameHostObjects"] = PropertyDefinition("Objects to monitor", "objectId[]",
                        "ObjectIds whose state values are shown to the Game Host while the Action is active.", referenceTool: "Project_GetObjects"),
                    ["solutionNote"] = PropertyDefinition("Solution note", "string"),
                    ["solutionImage"] = PropertyDefinition("Solution image", "imageFile",
                        "Project image shown to the Game Host as solution information.", referenceTool: "Project_GetMediaFiles"),
                    ["solvedConditions"] = PropertyDefinition("Solved conditions", "condition[]",
                        "Conditions that must all be true for the Action to be completed.",
                        formatTool: "Reference_GetConditionSchema"),
                    ["solvedDelaySeconds"] = PropertyDefinition("Solved delay (seconds)", "number",
                        "Time the solved conditions must remain true before the Action is completed.", true, "seconds", 0),
                    ["readyCondition"] = PropertyDefinition("Ready condition", "enum",
                        "Required Action state when checking whether the room is ready.",
                        values: ["Unsolved", "Solved", "Don't care"])
                },
                events = EventDefinition(["On Activate", "On Completed", "On Reset"]),
                restrictions = new[]
                {
                    "Solved conditions and ready condition are unavailable when manualCompletion is true.",
                    "Action does not support a custom script or user-defined On Condition events."
                }
            },

            "EXPERIENCE" => new
            {
                name = "Experience",
                settings = new Dictionary<String, Object?>
                {
                    ["absoluteDurationSeconds"] = PropertyDefinition("Duration (seconds)", "integer",
                        "Duration players must wait before the Experience is completed.", true, "seconds", 0),
                    ["calculatedProgress"] = PropertyDefinition(
                        "Calculated progress", "object",
                        "Read-only derived duration and percentage used for Game Host completion progress. The Experience runtime remains absolute, while its calculated progress duration is proportionally scaled like the other progress weights. This is not directly visible or editable in Designer.",
                        false),
                    ["calculatedDurationFromEffectSequence"] = PropertyDefinition("Calculate from effect sequence", "boolean",
                        "Automatically derives the duration from the On Activate Effect Sequence.")
                },
                events = EventDefinition(["On Activate"]),
                restrictions = Array.Empty<String>()
            },

            "LOCK" => new
            {
                name = "Lock",
                settings = new Dictionary<String, Object?>
                {
                    ["lockOutputId"] = PropertyDefinition("Lock Output ID", "objectId",
                        "ObjectId of the Output controlling the lock.", referenceTool: "Project_GetObjects"),
                    ["lockType"] = PropertyDefinition("Lock type", "enum",
                        values: ["Magnetic Lock", "Mechanical Lock with Pulse Release", "Virtual Lock"]),
                    ["pulseDurationMilliseconds"] = PropertyDefinition("Pulse Duration (ms)", "integer",
                        "Read-only pulse duration for Mechanical Lock with Pulse Release.", true, "milliseconds", 0),
                    ["feedbackInputId"] = PropertyDefinition("Door Input ID", "objectId",
                        "Door Locked Input ID for Mechanical locks; Door Closed Input ID for ElectroMagnetic and Virtual locks. Closed does not confirm locked.", referenceTool: "Project_GetObjects"),
                    ["readyCondition"] = PropertyDefinition("Ready condition", "enum",
                        "Required lock state for Mechanical locks; required output state for ElectroMagnetic/Virtual locks (Locked means Energized; Unlocked means De-energized).",
                        values: ["Locked", "Unlocked", "Energized", "De-energized", "Don't care"]),
                    ["doorPositionCondition"] = PropertyDefinition("Door position", "enum",
                        "Read-only additional Ready condition for ElectroMagnetic/Virtual. Both conditions must match. Without Input ID it is Don't care; an assigned input with unknown live value does not satisfy Open/Closed.",
                        values: ["Closed", "Open", "Don't care"]),
                    ["startDefault"] = PropertyDefinition("Lock at game start", "enum",
                        values: ["Locked", "Unlocked", "Unchanged"]),
                    ["resetDefault"] = PropertyDefinition("Lock at reset game", "enum",
                        values: ["Locked", "Unlocked", "Unchanged"]),
                    ["showWhenGameStopped"] = PropertyDefinition("Show in Game Host when game is stopped", "boolean",
                        "Whether the Lock is represented as an interactive control while the game is stopped."),
                    ["showWhenGameRunning"] = PropertyDefinition("Show in Game Host when game is running", "boolean",
                        "Whether the Lock is represented as an interactive control while the game is running.")
                },
                events = EventDefinition([]),
                restrictions = new[]
                {
                    "Lock visibility in the Game Host is configurable for when the game is stopped or running. Both settings are enabled by default.",
                    "Game Host Lock and Unlock controls remain directly available while the game is running and do not require progress override.",
                    "Only pulseDurationMilliseconds is specific to Mechanical Lock with Pulse Release. All lock types support feedbackInputId; Mechanical feedback reports locked, other feedback reports closed.",
                    "Lock type, I/O Object reference IDs, Ready/default settings and pulse duration are read-only to AI. Inspect lockIo in component details for resolved references and configured inversion; these are not live electrical measurements. Use Lock/Unlock Functions targeting the component Name, not its Output ObjectId."
                }
            },

            "SWITCH" => new
            {
                name = "Switch",
                settings = new Dictionary<String, Object?>
                {
                    ["switchOutputId"] = PropertyDefinition("Switch Output ID", "objectId",
                        "ObjectId of the Output controlled by the Switch.", referenceTool: "Project_GetObjects"),
                    ["readyCondition"] = PropertyDefinition("Ready condition", "enum",
                        "Required Switch state when checking whether the room is ready.",
                        values: ["On", "Off", "Don't care"]),
                    ["startDefault"] = PropertyDefinition("Switch at game start", "enum",
                        values: ["On", "Off", "Unchanged"]),
                    ["resetDefault"] = PropertyDefinition("Switch at reset game", "enum",
                        values: ["On", "Off", "Unchanged"]),
                    ["showWhenGameStopped"] = PropertyDefinition("Show in Game Host when game is stopped", "boolean",
                        "Whether the Switch is represented as an interactive control while the game is stopped."),
                    ["showWhenGameRunning"] = PropertyDefinition("Show in Game Host when game is running", "boolean",
                        "Whether the Switch is represented as an interactive control while the game is running.")
                },
                events = EventDefinition([]),
                restrictions = new[]
                {
                    "Switch visibility in the Game Host is configurable for when the game is stopped or running. Both settings are enabled by default.",
                    "Game Host On and Off controls remain directly available while the game is running and do not require progress override."
                }
            },

            "OPERATION" => new
            {
                name = "Operation",
                settings = new Dictionary<String, Object?>
                {
                    ["useCustomScript"] = PropertyDefinition("Use custom script", "boolean",
                        "Operation behavior is handled by a script instead of the On Start Effect Sequence."),
                    ["showWhenGameStopped"] = PropertyDefinition("Show in Game Host when game is stopped", "boolean",
                        "Whether the Operation is represented as an interactive control while the game is stopped."),
                    ["showWhenGameRunning"] = PropertyDefinition("Show in Game Host when game is running", "boolean",
                        "Whether the Operation is represented as an interactive control while the game is running."),
                    ["triggersOnGameFail"] = PropertyDefinition("Triggers on game fail", "boolean",
                        "Automatically starts the Operation when the game fails."),
                    ["triggersOnGameTime"] = PropertyDefinition("Triggers on game time", "boolean",
                        "Automatically starts the Operation at the configured game time."),
                    ["triggerTimeSeconds"] = PropertyDefinition("Trigger time (seconds)", "number",
                        "Game time at which the Operation starts when Triggers on game time is enabled.", true, "seconds", 0)
                },
                events = EventDefinition(["On Start"]),
                restrictions = new[]
                {
                    "Operation visibility in the Game Host is configurable for when the game is stopped or running.",
                    "triggerTimeSeconds applies only when triggersOnGameTime is true."
                }
            },

            _ => null
        };
    }

    /// <summary>
    /// Builds one setting description as a dictionary. Only title, type and writable are always
    /// present; each optional key is added only when its argument is non-null, so the JSON omits it
    /// rather than writing null. For example, PropertyDefinition("Solution note", "string") yields
    /// {"title":"Solution note","type":"string","writable":true}. writable defaults to true, so
    /// read-only settings must pass false explicitly.
    /// </summary>
    private static Dictionary<String, Object?> PropertyDefinition(String title, String type,
        String? description = null, Boolean writable = true, String? unit = null, Double? minimum = null,
        String[]? values = null, String? referenceTool = null, String? formatTool = null)
    {
        // A dictionary is used instead of an anonymous type so that keys can be added
        // conditionally below.
        var definition = new Dictionary<String, Object?> { ["title"] = title, ["type"] = type, ["writable"] = writable };
        // Descriptions are optional; settings such as Solution note carry none.
        if(description != null) { definition["description"] = description; }
        if(unit != null) { definition["unit"] = unit; }
        // minimum is stored as its Double value, so an argument of 0 serializes as the number 0
        // rather than as an object.
        if(minimum != null) { definition["minimum"] = minimum.Value; }
        // Used by enum settings to list the allowed values in their display spelling.
        if(values != null) { definition["values"] = values; }
        // Names the tool a consumer can call to find valid values for this setting, for example
        // Project_GetObjects for ObjectIds.
        if(referenceTool != null) { definition["referenceTool"] = referenceTool; }
        // Names the tool that returns the structure of a complex value, for example
        // Reference_GetConditionSchema for condition lists.
        if(formatTool != null) { definition["formatTool"] = formatTool; }
        return definition;
    }

    /// <summary>
    /// Describes the condition structure: an objectId, an operator given by name, and a value
    /// stored as text, with the rule that Input and Output active or inactive states are written as
    /// NotEquals 0 or Equals 0. The six operator names pair with their symbols, but the
    /// restrictions say JSON must use the name.
    /// </summary>
    private static Object ConditionFormatDefinition() => new
    {
        summary = "A condition compares the state value of one existing project Object to a configured value. For Input and Output objects, the Designer displays NotEquals 0 as 'is Active' and Equals 0 as 'is Inactive'.",
        properties = new Dictionary<String, Object?>
        {
            ["objectId"] = new { title = "Object ID", type = "objectId", description = "Object whose state value is evaluated.", referenceTool = "Project_GetObjects" },
            ["conditionOperator"] = new
            {
                title = "Operator",
                type = "enum",
                description = "For Input and Output active/connected/on conditions, use NotEquals with value 0. For inactive/disconnected/off conditions, use Equals with value 0.",
                values = new object[]
                {
                    new { name = "Equals", symbol = "==" },
                    new { name = "NotEquals", symbol = "!=" },
                    new { name = "GreaterThan", symbol = ">" },
                    new { name = "GreaterThanOrEqual", symbol = ">=" },
                    new { name = "LessThan", symbol = "<" },
                    new { name = "LessThanOrEqual", symbol = "<=" }
                }
            },
            ["value"] = new { title = "Value", type = "string", description = "Comparison value stored as text. Interpret and validate it using the state value type returned by Reference_GetObjectTypeDefinitions for the referenced Object. For Input and Output active/inactive aliases, use value 0 with NotEquals or Equals." }
        },
        restrictions = new[]
        {
            "objectId must reference an existing Object with an applicable state value.",
            "The value must match the state value type of the referenced Object.",
            "All conditions in one condition list must be true.",
            "Use the conditionOperator name in JSON, not the symbol.",
            "Use NotEquals 0 for Input or Output meanings such as active, connected, on, high or pressed.",
            "Use Equals 0 for Input or Output meanings such as inactive, disconnected, off, low or released."
        }
    };

    /// <summary>
    /// Builds the events block for a type definition. fixedEvents is passed through as given, and
    /// dynamicEvents holds the single On Condition entry when supportsOnCondition is true or an
    /// empty array otherwise, so consumers can always read the property without a null check.
    /// </summary>
    private static Object EventDefinition(String[] fixedEvents, Boolean supportsOnCondition = false)
    {
        // The shared description applies to both fixed and dynamic events, so it is repeated in
        // every type definition.
        return new
        {
            description = "Every event has an Effect Sequence attached. The Effect Sequence may be empty and can be reviewed with Project_GetEffectSequence. Select an On Condition event using the number shown in its title.",
            fixedEvents,
            dynamicEvents = supportsOnCondition ? new object[]
            {
                new
                {
                    // multiple = true marks that a component may own several On Condition events,
                    // each identified by its conditionId and carrying its own condition list.
                    name = "On Condition",
                    multiple = true,
                    childProperty = "conditionId",
                    child = new { type = "condition[]", description = "Conditions that must all be true to trigger this event.", referenceTool = "Reference_GetConditionSchema" }
                }
            } : []
        };
    }

    /// <summary>
    /// Lists every Logic Component with its name, public type name and organization placement.
    /// Components are read from the four view-model collections in the order items, locks,
    /// switches, operations, so the output follows that order.
    /// </summary>
    private static String GetLogicComponents()
    {
        // The live Designer view model is read on each call, so the result reflects the project as
        // it is at the time of the call.
        var logicComponentViewModel = RoomDirector.Instance.LogicComponentViewModel;
        // Trigger components appear with the type name Operation through
        // GetLogicComponentTypeName.
        var components = logicComponentViewModel.ItemCollection
            .Concat(logicComponentViewModel.LockCollection)
            .Concat(logicComponentViewModel.SwitchCollection)
            .Concat(logicComponentViewModel.OperationCollection)
            .Select(component => new
            {
                name = component.Name,
                logicComponentType = GetLogicComponentTypeName(component.PresentationType),
                placement = AiOrganizationTools.Placement(component)
            })
            .ToArray();

        // The array is serialized compactly, so an empty project yields "[]".
        return JsonSerializer.Serialize(components, JsonOptions);
    }

    /// <summary>
    /// Builds the skill-level route analysis for game-task components and returns it as a
    /// JsonElement, so callers can read properties without knowing the concrete result type.
    /// GetGameDurationAnalysis reads the "levels", "reachableComponents", "id", "skillLevel" and
    /// "valid" properties from it, so the serialized result must keep those names.
    /// </summary>
    private static JsonElement GetSkillLevelAnalysisData()
    {
        // The same live view model supplies both the flow arrows and the components.
        var logicComponentViewModel = RoomDirector.Instance.LogicComponentViewModel;
        // Each flow relation is copied into the analysis's own edge type, keeping both Ids and
        // names plus the restriction flag and level list.
        var edges = logicComponentViewModel.GetFlowLogicRelations().Select(edge =>
            new AiSkillLevelAnalysis.Edge(
                edge.SourceId, edge.SourceName, edge.TargetId, edge.TargetName,
                edge.LimitSkillLevels, edge.SkillLevels));
        // The configured skill levels are one comma-separated setting; a null setting becomes
        // empty, and blank parts are dropped. For example "Easy, Hard,," becomes ["Easy","Hard"].
        var configuredLevels = (RoomDirector.Instance.RoomSettingsViewModel.SkillLevels ?? String.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Only components with IsGameTask set are offered as nodes, given as Id and name pairs;
        // arrows to or from other components are still passed in the edge list.
        var result = AiSkillLevelAnalysis.Build(
            logicComponentViewModel.ItemCollection.Where(component => component.IsGameTask)
                .Select(component => (component.Id, component.Name)),
            edges,
            configuredLevels);
        // Serializing as Object uses the runtime type of the result, so all of its public
        // properties are written, with default serializer options rather than the shared compact
        // ones.
        return JsonSerializer.SerializeToElement<Object>(result);
    }

    /// <summary>
    /// Returns one flow entry per component in ItemCollection, with previous and next names and the
    /// links in both directions. Locks, switches and operations are not listed as their own entries
    /// here.
    /// </summary>
    private static String GetLogicFlow()
    {
        var logicComponentViewModel = RoomDirector.Instance.LogicComponentViewModel;
        // The relations are fetched once and shared by every component entry, so all entries
        // describe the same snapshot of the diagram.
        var flowEdges = logicComponentViewModel.GetFlowLogicRelations();

        // Each component is paired with the full edge list, and CreateLogicFlowComponentResult
        // filters it per component.
        var components = logicComponentViewModel.ItemCollection
            .Select(component => CreateLogicFlowComponentResult(component, flowEdges))
            .ToArray();

        // Serialized compactly like every other string output.
        return JsonSerializer.Serialize(components, JsonOptions);
    }


    /// <summary>
    /// Builds the duration report: per-component progress weights scaled over the maximum game
    /// duration, per-skill-level recalculations restricted to reachable components, detected
    /// parallel branch points, and fixed explanation text. Only Puzzle, Action and Experience
    /// components take part in any of the calculations here.
    /// </summary>
    private static String GetGameDurationAnalysis()
    {
        // The components and settings are read live, so the report describes the project as it is
        // at the time of the call.
        var logicComponentViewModel = RoomDirector.Instance.LogicComponentViewModel;
        // Materialized once because the array is reused for the overall calculation, the per-level
        // filters and the component results.
        var components = logicComponentViewModel.ItemCollection
            .Where(component => component.PresentationType is PresentationType.Puzzle
                or PresentationType.Action
                or PresentationType.Experience)
            .ToArray();
        // GameDuration is read as minutes, so a setting of 60 gives 3600 seconds as the maximum.
        var maximumGameDuration = TimeSpan.FromMinutes(RoomDirector.Instance.RoomSettingsViewModel.GameDuration);
        // Estimated durations feed Puzzles and Actions and absolute durations feed Experiences;
        // both are given to the calculator, which decides how to weigh them per type.
        var calculation = GameProgressDurationCalculator.Calculate(maximumGameDuration,
            components.Select(component => new GameProgressDurationInput
            {
                Id = component.Id,
                PresentationType = component.PresentationType,
                EstimatedDuration = TimeSpan.FromSeconds(component.EstimatedDurationSeconds),
                AbsoluteDuration = TimeSpan.FromSeconds(component.AbsoluteDurationSeconds)
            }));

        // Kept separately for the branch detection below, which groups arrows by source name.
        var flowRelations = logicComponentViewModel.GetFlowLogicRelations();
        // Parsed the same way as in GetSkillLevelAnalysisData, so both views agree on the level
        // list.
        var configuredLevels = (RoomDirector.Instance.RoomSettingsViewModel.SkillLevels ?? String.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // With no configured levels, a single empty level stands in so that branch detection still
        // runs once; under that empty level only arrows without a skill restriction count.
        var analysisLevels = configuredLevels.Length == 0 ? [String.Empty] : configuredLevels;
        // The per-level routes come from the shared analysis, so duration results and route
        // results cover the same levels.
        var skillLevelAnalysis = GetSkillLevelAnalysisData();
        // For each analysed level, the calculator is rerun using only the components reachable on
        // that level, so the scaled durations of that route add up against the same maximum game
        // duration on their own.
        var perSkillLevelDurations = skillLevelAnalysis.GetProperty("levels").EnumerateArray().Select(level =>
        {
            // Reachable nodes are identified by their id string; the set makes the membership test
            // below constant time.
            var reachableIds = level.GetProperty("reachableComponents").EnumerateArray()
                .Select(node => node.GetProperty("id").GetString())
                .ToHashSet();
            // The filter keeps the order of the overall component array, not the order of the
            // analysis.
            var reachableComponents = components.Where(component => reachableIds.Contains(component.Id)).ToArray();
            // Same input mapping as the overall calculation, limited to the reachable subset.
            var result = GameProgressDurationCalculator.Calculate(maximumGameDuration,
                reachableComponents.Select(component => new GameProgressDurationInput
                {
                    Id = component.Id,
                    PresentationType = component.PresentationType,
                    EstimatedDuration = TimeSpan.FromSeconds(component.EstimatedDurationSeconds),
                    AbsoluteDuration = TimeSpan.FromSeconds(component.AbsoluteDurationSeconds)
                }));
            // Per-level durations are not rounded, unlike the top-level component values; a
            // component missing from the allocations reports 0.0.
            return new
            {
                skillLevel = level.GetProperty("skillLevel").GetString(),
                valid = level.GetProperty("valid").GetBoolean(),
                components = reachableComponents.Select(component => new
                {
                    name = component.Name,
                    calculatedProgressDurationSeconds =
                        result.Allocations.TryGetValue(component.Id, out var allocation)
                            ? allocation.CalculatedDuration.TotalSeconds : 0.0
                }).ToArray()
            };
        }).ToArray();
        // Finds components whose outgoing arrows lead to more than one distinct target on some
        // level. For example, with levels Easy and Hard and a source Intro pointing to A without
        // restriction and to B restricted to Easy, Easy sees {A, B} and Hard sees {A}; Intro is
        // reported with parallelNextComponents [A, B]. Level names match case-insensitively, and
        // component names match ordinally.
        var parallelBranches = flowRelations.GroupBy(relation => relation.SourceName, StringComparer.Ordinal)
            .Where(group => analysisLevels.Any(level => group
                .Where(edge => !edge.LimitSkillLevels || (!String.IsNullOrEmpty(level) && edge.SkillLevels.Contains(level, StringComparer.OrdinalIgnoreCase)))
                .Select(edge => edge.TargetName).Distinct(StringComparer.Ordinal).Count() > 1))
            .Select(group => new
            {
                sourceName = group.Key,
                parallelNextComponents = analysisLevels.Select(level => group
                        .Where(edge => !edge.LimitSkillLevels || (!String.IsNullOrEmpty(level) && edge.SkillLevels
                            .Contains(level, StringComparer.OrdinalIgnoreCase)))
                        .Select(edge => edge.TargetName).Distinct(StringComparer.Ordinal).ToArray())
                    .Where(targets => targets.Length > 1)
                    .SelectMany(targets => targets)
                    .Distinct(StringComparer.Ordinal)
                    .ToArray()
            })
            .Where(branch => branch.parallelNextComponents.Length > 1)
            .ToArray();

        // One result per Puzzle, Action or Experience with its input weight, its meaning and the
        // scaled duration and percentage, both rounded to three decimals.
        var componentResults = components
            .Select(component =>
            {
                // A component without an allocation leaves allocation at its default, and the
                // null-conditional uses below turn that into 0.
                calculation.Allocations.TryGetValue(component.Id, out var allocation);
                // Experiences are weighted by their absolute runtime; Puzzles and Actions by their
                // estimate, which selects the fields below.
                var isAbsoluteExperienceDuration = component.PresentationType == PresentationType.Experience;
                // maximumDurationSeconds reports whichever input duration was used as the weight
                // for this component type.
                return new
                {
                    name = component.Name,
                    logicComponentType = GetLogicComponentTypeName(component.PresentationType),
                    maximumDurationSeconds = isAbsoluteExperienceDuration
                        ? component.AbsoluteDurationSeconds
                        : component.EstimatedDurationSeconds,
                    durationMeaning = isAbsoluteExperienceDuration
                        ? "Exact Experience runtime and relative completion-progress weight."
                        : "Estimated relative completion-progress weight; not an exact play time.",
                    usesAbsoluteDurationAsProgressWeight = isAbsoluteExperienceDuration,
                    calculatedProgressDurationSeconds = Math.Round(allocation?.CalculatedDuration.TotalSeconds ?? 0.0, 3),
                    calculatedProgressPercentage = Math.Round(allocation?.Percentage ?? 0.0, 3)
                };
            })
            .ToArray();

        // status is "ok" only when the summed weights are positive; otherwise
        // "no_duration_weights". totalsMatchMaximumGameDuration compares the sum of the rounded
        // per-component seconds with the maximum within 0.01 s and is forced false when there are
        // no weights, so a project whose durations are all zero never reports a match.
        return JsonSerializer.Serialize(new
        {
            status = calculation.TotalProgressWeightDuration > TimeSpan.Zero ? "ok" : "no_duration_weights",
            totalsIncludedInPrompt = true,
            totalsProposedBeforeExecution = false,
            perSkillLevelDurations,
            skillLevelRoutes = skillLevelAnalysis.GetProperty("levels"),
            aiPolicy = "Top-level totals are the combined configured diagram for compatibility. Use perSkillLevelDurations for each level's possible route. These are progress weights, not guaranteed play times. Live games may combine committed earlier branches with later choices; this Designer analysis has no live route history.",
            maximumGameDurationSeconds = maximumGameDuration.TotalSeconds,
            totalPuzzleActionExperienceDurationSeconds = calculation.TotalProgressWeightDuration.TotalSeconds,
            totalCalculatedProgressDurationSeconds = Math.Round(componentResults.Sum(component => component.calculatedProgressDurationSeconds), 3),
            totalCalculatedProgressPercentage = Math.Round(componentResults.Sum(component => component.calculatedProgressPercentage), 3),
            totalsMatchMaximumGameDuration = calculation.TotalProgressWeightDuration > TimeSpan.Zero &&
                Math.Abs(componentResults.Sum(component => component.calculatedProgressDurationSeconds) - maximumGameDuration.TotalSeconds) < 0.01,
            components = componentResults,
            calculationExplanation = "Puzzle and Action durations are estimated relative weights. An Experience duration is both its exact runtime and a relative weight. All weights are proportionally scaled across the maximum game duration for Game Host completion progress. Calculated progress durations are derived values, not expected play times or editable Designer settings.",
            parallelScenarios = new
            {
                detected = parallelBranches.Length > 0,
                branchPoints = parallelBranches,
                conservativePlanningAssumption = parallelBranches.Length > 0
                    ? "This Logic Flow contains parallel paths. The game can therefore be completed sooner when tasks on different branches are solved at the same time. The configured maximum game duration and scaled completion-progress timeline use the conservative worst-case planning scenario in which all task durations are counted separately."
                    : "No parallel branch points were found in the current Logic Flow."
            },
            calculationAfterParallelPaths = "An exact expected elapsed play time for parallel play requires a separate path-duration analysis and is not calculated by this tool.",
            calculationLink = "https://docs.example/knowledge-base/designer/#duration"
        }, JsonOptions);
    }

    /// <summary>
    /// Builds one flow entry. Previous and next lists are matched by component name and made
    /// distinct, while the incoming and outgoing link lists are matched by component Id and keep
    /// one entry per arrow together with its skill restriction.
    /// </summary>
    private static Object CreateLogicFlowComponentResult(
        LogicComponentModel component,
        IReadOnlyList<LogicComponentViewModel.LogicFlowRelation> flowEdges)
    {
        // The restriction fields are copied per arrow so the consumer can see which alternatives
        // apply at which level.
        return new
        {
            name = component.Name,
            logicComponentType = GetLogicComponentTypeName(component.PresentationType),
            previousComponentInFlow = GetPreviousComponentsInFlow(component.Name, flowEdges),
            nextComponentInFlow = GetNextComponentsInFlow(component.Name, flowEdges),
            outgoingLinks = flowEdges
                .Where(edge => edge.SourceId == component.Id)
                .Select(edge => new
                {
                    targetComponent = edge.TargetName,
                    limitSkillLevels = edge.LimitSkillLevels,
                    skillLevels = edge.SkillLevels
                }).ToArray(),
            incomingLinks = flowEdges
                .Where(edge => edge.TargetId == component.Id)
                .Select(edge => new
                {
                    sourceComponent = edge.SourceName,
                    limitSkillLevels = edge.LimitSkillLevels,
                    skillLevels = edge.SkillLevels
                }).ToArray(),
            flowNote = "Previous/next names describe all configured arrows, including alternatives. Restrictions determine which coexist. Per-level routes and validation are available through read-only diagram analysis."
        };
    }

    /// <summary>
    /// Returns the distinct source names of arrows whose target name equals the component name
    /// exactly, ordinal and case-sensitive. Two arrows from the same source yield one name.
    /// </summary>
    private static String[] GetPreviousComponentsInFlow(
        String componentName,
        IReadOnlyList<LogicComponentViewModel.LogicFlowRelation> flowEdges)
    {
        // Distinct keeps the first occurrence, so the order follows the edge list.
        return flowEdges
            .Where(relation => String.Equals(relation.TargetName, componentName, StringComparison.Ordinal))
            .Select(relation => relation.SourceName)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Mirror of GetPreviousComponentsInFlow: distinct target names of arrows whose source name
    /// matches exactly.
    /// </summary>
    private static String[] GetNextComponentsInFlow(
        String componentName,
        IReadOnlyList<LogicComponentViewModel.LogicFlowRelation> flowEdges)
    {
        // The same ordinal comparison is used for matching and de-duplication.
        return flowEdges
            .Where(relation => String.Equals(relation.SourceName, componentName, StringComparison.Ordinal))
            .Select(relation => relation.TargetName)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Returns the details of one Logic Component as JSON: common fields, events, Designer property
    /// labels and calculated progress, then flow neighbours for game tasks and type-specific
    /// settings. The name is trimmed but otherwise must match exactly, so "door lock" does not find
    /// "Door Lock"; a miss returns a not_found object pointing to Project_GetLogicComponents.
    /// </summary>
    private static String GetLogicComponentDetails(String? logicComponentName)
    {
        // Only surrounding whitespace is removed; a null name stays null and matches nothing.
        var normalizedName = logicComponentName?.Trim();
        var logicComponentViewModel = RoomDirector.Instance.LogicComponentViewModel;
        // The first ordinal match wins, searching items, then locks, switches and operations in
        // that order.
        var component = logicComponentViewModel.ItemCollection
            .Concat(logicComponentViewModel.LockCollection)
            .Concat(logicComponentViewModel.SwitchCollection)
            .Concat(logicComponentViewModel.OperationCollection)
            .FirstOrDefault(item => String.Equals(item.Name, normalizedName, StringComparison.Ordinal));

        // The not_found payload echoes the trimmed name so the consumer can see what was searched
        // for.
        if(component == null)
        {
            return JsonSerializer.Serialize(new
                {
                    status = "not_found",
                    logicComponentName = normalizedName,
                    message = $"Logic Component '{normalizedName}' was not found. Use Project_GetLogicComponents to search the project."
                },
                JsonOptions);
        }

        // A dictionary lets the later steps add or overwrite keys by type; insertion order decides
        // the JSON property order.
        var result = new Dictionary<String, Object?>
        {
            ["name"] = component.Name,
            ["placement"] = AiOrganizationTools.Placement(component),
            ["logicComponentType"] = GetLogicComponentTypeName(component.PresentationType),
            ["events"] = component.ApplicableEvents.Select(item => CreateEventResult(component, item)).ToArray(),
            ["designerProperties"] = AiLogicPropertiesContext.Describe(component)
        };
        // Adds calculatedProgress only for Puzzles, Actions and Experiences that receive an
        // allocation; other components get no such key.
        AddCalculatedProgress(result, component, logicComponentViewModel);

        // Only game-task components list flow neighbours; the edge list is fetched only in that
        // case.
        if(component.IsGameTask)
        {
            var flowEdges = logicComponentViewModel.GetFlowLogicRelations();
            result["previousComponentInFlow"] = GetPreviousComponentsInFlow(component.Name, flowEdges);
            result["nextComponentInFlow"] = GetNextComponentsInFlow(component.Name, flowEdges);
        }

        // Types without a case below, such as System, return only the common fields added above.
        switch(component.PresentationType)
        {
            // Puzzle settings: the completion fields, the script flag and the Game Host fields are
            // always present, and the conditions depend on the completion mode.
            case PresentationType.Puzzle:
                result["estimatedDurationSeconds"] = component.EstimatedDurationSeconds;
                result["manualCompletion"] = component.ManualCompletion;
                result["confirmationInstruction"] = component.ConfirmationInstruction;
                result["useCustomScript"] = component.UseCustomScript;
                AddGameHostProperties(result, component);

                // Manual completion is checked first, so a Puzzle with both manual completion and
                // a custom script reports GameHostConfirmation.
                if(component.ManualCompletion)
                {
                    // The stored conditions are replaced by an empty list with a mode and message,
                    // so a consumer does not read conditions the Designer ignores.
                    AddSuppressedConditions(result, "GameHostConfirmation",
                        "The Game Host confirms Solved Condition. A custom script can run, but its solved result is not checked.");
                }
                else if(component.UseCustomScript)
                {
                    // With a script, the stored solved and ready conditions are hidden the same
                    // way, under the CustomScript mode.
                    AddSuppressedConditions(result, "CustomScript",
                        "The custom script determines Solved Condition. Designer hides the stored solved and ready conditions.");
                }
                else
                {
                    // Only in the plain mode are the actual solved conditions and delay reported.
                    AddSolvedProperties(result, component);
                    // The ready condition comes from StartCondition and is written as its enum
                    // display name.
                    result["readyCondition"] = NameHelper.GetEnumName(component.StartCondition);
                }
                break;

            // Action settings mirror Puzzle settings without the script flag, so manual completion
            // is the only mode that suppresses the conditions.
            case PresentationType.Action:
                result["estimatedDurationSeconds"] = component.EstimatedDurationSeconds;
                result["manualCompletion"] = component.ManualCompletion;
                result["confirmationInstruction"] = component.ConfirmationInstruction;
                AddGameHostProperties(result, component);

                if(component.ManualCompletion)
                {
                    AddSuppressedConditions(result, "GameHostConfirmation",
                        "The Game Host confirms Action Condition.");
                }
                else
                {
                    AddSolvedProperties(result, component);
                    result["readyCondition"] = NameHelper.GetEnumName(component.StartCondition);
                }
                break;

            // Experiences report their absolute runtime and whether it is derived from the effect
            // sequence; they have no conditions or Game Host fields here.
            case PresentationType.Experience:
                result["absoluteDurationSeconds"] = component.AbsoluteDurationSeconds;
                result["calculatedDurationFromEffectSequence"] = component.IsCalculatedDuration;
                break;

            // Lock settings. The I/O description and the ready state come from AiLockIoKnowledge,
            // not from the raw StartCondition used for other types.
            case PresentationType.Lock:
                result["lockIo"] = AiLockIoKnowledge.Describe(component);
                // A virtual Lock reports null for its Output ID even if one is stored.
                result["lockOutputId"] = component.IsVirtual ? null : component.OutputId;
                // The lock type is written with its enum member name, not the display name used by
                // NameHelper.
                result["lockType"] = component.LockType.ToString();
                result["feedbackInputId"] = component.InputId;
                // Door position applies only to non-Mechanical locks; it reads "Don't care" when
                // the flag is off or the stored value is None, and otherwise the enum member name.
                if(component.LockType != LockType.Mechanical)
                {
                    result["doorPositionCondition"] = component.HasDoorPositionCondition &&
                        component.DoorPositionCondition != DoorPositionConditionType.None
                        ? component.DoorPositionCondition.ToString() : "Don't care";
                }
                // The lock's ready state is derived by AiLockIoKnowledge, which may combine the
                // lock type with its configured state.
                result["readyCondition"] = AiLockIoKnowledge.ReadyState(component);
                result["startDefault"] = NameHelper.GetEnumName(component.StartDefault);
                result["resetDefault"] = NameHelper.GetEnumName(component.ResetDefault);
                result["showWhenGameStopped"] = component.ShowTriggerGameStopped;
                result["showWhenGameRunning"] = component.ShowTriggerGameRunning;
                // Pulse duration is added only for Mechanical locks, matching the type definition
                // that calls it specific to that lock type.
                if(component.LockType == LockType.Mechanical)
                {
                    result["pulseDurationMilliseconds"] = component.LockPulseDurationMs;
                }
                break;

            // Switch settings: type by enum member name, Output ID null when virtual, and defaults
            // by display name.
            case PresentationType.Switch:
                result["switchType"] = component.SwitchType.ToString();
                result["switchOutputId"] = component.IsVirtual ? null : component.OutputId;
                result["readyCondition"] = NameHelper.GetEnumName(component.StartCondition);
                result["startDefault"] = NameHelper.GetEnumName(component.StartDefault);
                result["resetDefault"] = NameHelper.GetEnumName(component.ResetDefault);
                result["showWhenGameStopped"] = component.ShowTriggerGameStopped;
                result["showWhenGameRunning"] = component.ShowTriggerGameRunning;
                break;

            // Trigger is the internal presentation type of an Operation; the trigger time is
            // converted from a TimeSpan to total seconds, for example 90 s becomes 90.
            case PresentationType.Trigger:
                result["useCustomScript"] = component.UseCustomScript;
                result["showWhenGameStopped"] = component.ShowTriggerGameStopped;
                result["showWhenGameRunning"] = component.ShowTriggerGameRunning;
                result["triggersOnGameFail"] = component.TriggersOnGameFail;
                result["triggersOnGameTime"] = component.TriggersOnGameTime;
                result["triggerTimeSeconds"] = component.TriggerTime.TotalSeconds;
                break;
        }

        // The result keeps the order in which the keys were first added.
        return JsonSerializer.Serialize(result, JsonOptions);
    }

    /// <summary>
    /// Adds a calculatedProgress block for Puzzles, Actions and Experiences. The calculation is
    /// rerun over the components of all four collections, and the block is added only when the
    /// calculator returns an allocation for this component's Id.
    /// </summary>
    private static void AddCalculatedProgress(Dictionary<String, Object?> result,
        LogicComponentModel component, LogicComponentViewModel logicViewModel)
    {
        // Other component types return at once, without running the calculator.
        if(component.PresentationType is not (PresentationType.Puzzle or PresentationType.Action or PresentationType.Experience))
        {
            return;
        }

        // Locks, switches and operations are passed to the calculator along with the items; which
        // types receive allocations is up to the calculator.
        var components = logicViewModel.ItemCollection
            .Concat(logicViewModel.LockCollection)
            .Concat(logicViewModel.SwitchCollection)
            .Concat(logicViewModel.OperationCollection)
            .ToArray();
        // The maximum game duration is read in minutes, as in GetGameDurationAnalysis.
        var calculation = GameProgressDurationCalculator.Calculate(
            TimeSpan.FromMinutes(RoomDirector.Instance.RoomSettingsViewModel.GameDuration),
            components.Select(item => new GameProgressDurationInput
            {
                Id = item.Id,
                PresentationType = item.PresentationType,
                EstimatedDuration = TimeSpan.FromSeconds(item.EstimatedDurationSeconds),
                AbsoluteDuration = TimeSpan.FromSeconds(item.AbsoluteDurationSeconds)
            }));
        // A missing allocation leaves the result without a calculatedProgress key instead of
        // writing zeros.
        if(!calculation.Allocations.TryGetValue(component.Id, out var allocation))
        {
            return;
        }

        // Duration and percentage are rounded to three decimals; writable false and the note mark
        // the values as derived.
        result["calculatedProgress"] = new
        {
            present = true,
            writable = false,
            calculatedDurationSeconds = Math.Round(allocation.CalculatedDuration.TotalSeconds, 3),
            percentage = Math.Round(allocation.Percentage, 3),
            durationBasis = component.PresentationType == PresentationType.Experience
                ? "absoluteExperienceDurationUsedAsRelativeProgressWeight"
                : "estimatedDurationUsedAsRelativeProgressWeight",
            maximumGameDurationSeconds = calculation.MaximumGameDuration.TotalSeconds,
            totalProgressWeightDurationSeconds = calculation.TotalProgressWeightDuration.TotalSeconds,
            calculationLink = "https://docs.example/knowledge-base/designer/#duration",
            note = "Derived relative values used for Game Host completion progress. They are not expected play times and are not directly visible or editable settings in Designer."
        };
    }

    /// <summary>
    /// Describes one event. Fixed events give only their title and Designer effect path; condition
    /// events also give their Designer location, conditionId and condition list so that a numbered
    /// On Condition entry can be identified.
    /// </summary>
    private static Object CreateEventResult(LogicComponentModel component, EventModel eventModel)
    {
        // The effect path may be null; in that case the condition branch also leaves
        // designerLocation null.
        var effectPath = LogicPropertiesPresentation.EffectPath(component, eventModel);
        // Both Condition and OnCondition event types count as conditional events here.
        if(eventModel.EventType is not (EventType.Condition or EventType.OnCondition))
        {
            return new
            {
                name = eventModel.Title,
                effectPath
            };
        }

        // designerLocation joins the fixed tab label with the entry's label, for example
        // "Conditional Effects → " followed by the label of the numbered entry.
        return new
        {
            name = eventModel.Title,
            effectPath,
            designerLocation = effectPath == null ? null : $"Conditional Effects → {LogicPropertiesPresentation.ConditionalEffectLabel(eventModel)}",
            conditionId = eventModel.ConditionId,
            conditions = eventModel.Conditions.Select(CreateConditionResult).ToArray()
        };
    }

    /// <summary>
    /// Converts one stored condition; the operator is written by name through AiConditionOperators,
    /// and the value and expression are copied as stored.
    /// </summary>
    private static Object CreateConditionResult(ConditionModel condition)
    {
        return new
        {
            objectId = condition.ObjectId,
            conditionOperator = AiConditionOperators.Name(condition.ConditionOperator),
            value = condition.Value,
            expression = condition.Expression
        };
    }

    /// <summary>
    /// Adds the Game Host fields shared by Puzzles and Actions: monitored ObjectIds as an array,
    /// the note and the selected image.
    /// </summary>
    private static void AddGameHostProperties(
        IDictionary<String, Object?> result,
        LogicComponentModel component)
    {
        // ToArray copies the monitored list into an array for serialization.
        result["gameHostObjects"] = component.ObjectsToMonitor.ToArray();
        result["solutionNote"] = component.SolutionNote;
        result["solutionImage"] = component.SelectedSolutionImage;
    }

    /// <summary>
    /// Adds the solved conditions and delay; used only when neither manual completion nor a custom
    /// script suppresses them.
    /// </summary>
    private static void AddSolvedProperties(
        IDictionary<String, Object?> result,
        LogicComponentModel component)
    {
        result["solvedConditions"] = component.SolvedConditions.Select(CreateConditionResult).ToArray();
        result["solvedDelaySeconds"] = component.SolvedDelaySeconds;
    }

    /// <summary>
    /// Marks the conditions as suppressed: the mode names the cause, solvedConditions becomes an
    /// empty array, and the delay and ready condition become null.
    /// </summary>
    private static void AddSuppressedConditions(
        IDictionary<String, Object?> result,
        String mode,
        String message)
    {
        result["conditionMode"] = mode;
        // An empty array rather than null, so consumers can enumerate it without a null check.
        result["solvedConditions"] = Array.Empty<Object>();
        result["solvedDelaySeconds"] = null;
        result["readyCondition"] = null;
        result["conditionMessage"] = message;
    }

    /// <summary>
    /// Presents Trigger as "Operation" to match the public name used in the type definitions; every
    /// other type uses its enum display name.
    /// </summary>
    private static String GetLogicComponentTypeName(PresentationType presentationType)
    {
        return presentationType == PresentationType.Trigger ? "Operation" : NameHelper.GetEnumName(presentationType);
    }

    /// <summary>
    /// Removes every whitespace character, inner ones included, then upper-cases with invariant
    /// culture; null becomes an empty string. For example " Experience " becomes "EXPERIENCE" and
    /// "Op eration" becomes "OPERATION".
    /// </summary>
    private static String NormalizeTypeName(String? value)
    {
        return new String((value ?? String.Empty)
                .Trim()
                .Where(character => !Char.IsWhiteSpace(character))
                .ToArray())
            .ToUpperInvariant();
    }

    /// <summary>
    /// Reads one argument as text: a JSON string gives its value, a missing key or JSON null gives
    /// null, and anything else gives its raw JSON, so a number 5 becomes "5" and an array becomes
    /// its JSON text. The key is matched case-insensitively, so "script" finds "Script".
    /// </summary>
    private static String? GetArgument(AiToolRequest request, String name)
    {
        // A request without an argument collection is treated as having no arguments.
        if(request.Arguments == null)
        {
            return null;
        }

        // With no match, FirstOrDefault returns a default pair whose value kind is Undefined,
        // which the check below turns into null.
        var argument = request.Arguments.FirstOrDefault(item => String.Equals(item.Key, name,
            StringComparison.OrdinalIgnoreCase));

        // Only the first matching key is used if two keys differ only in case.
        return argument.Value.ValueKind == JsonValueKind.String
            ? argument.Value.GetString()
            : argument.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
                ? null
                : argument.Value.GetRawText();
    }

    /// <summary>
    /// Reads an argument as a list of strings. From an array, non-string items and blank strings
    /// are dropped, so ["Light", 3, " ", "Audio"] gives ["Light","Audio"]; a single non-blank
    /// string is wrapped in a one-item array; anything else gives an empty array.
    /// </summary>
    private static String[] GetStringArrayArgument(AiToolRequest request, String name)
    {
        // No argument collection yields an empty array, never null.
        if(request.Arguments == null)
        {
            return [];
        }

        // The key is matched case-insensitively, as in GetArgument.
        var argument = request.Arguments.FirstOrDefault(item => String.Equals(item.Key, name,
            StringComparison.OrdinalIgnoreCase));

        // Kept strings are not trimmed; only blank ones are removed.
        if(argument.Value.ValueKind == JsonValueKind.Array)
        {
            return argument.Value.EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.String)
                .Select(item => item.GetString()!)
                .Where(item => !String.IsNullOrWhiteSpace(item))
                .ToArray();
        }

        // A lone string is accepted so that a single value sent instead of an array still works.
        if(argument.Value.ValueKind == JsonValueKind.String && !String.IsNullOrWhiteSpace(argument.Value.GetString()))
        {
            return [argument.Value.GetString()!];
        }

        // Numbers, objects, JSON null and missing keys all end here.
        return [];
    }

    /// <summary>
    /// Builds the fallback output for a name with no dispatch case: status not_implemented when the
    /// name is among the registered definitions, otherwise unknown_tool. It is an instance method
    /// because it calls GetToolDefinitions.
    /// </summary>
    private String GetNotImplementedOutput(String toolName)
    {
        // The lookup is ordinal, so a tool name that differs only in case is reported as unknown.
        var isRegisteredTool = GetToolDefinitions().Any(tool => String.Equals(tool.Name, toolName, StringComparison.Ordinal));

        // Both payloads share the status, toolName and message shape so the consumer can branch on
        // status alone.
        return JsonSerializer.Serialize(
            isRegisteredTool
                ? new
                {
                    status = "not_implemented",
                    toolName,
                    message = $"The {toolName} tool contract is registered, but its implementation has not been built yet."
                }
                : new
                {
                    status = "unknown_tool",
                    toolName,
                    message = $"Unknown tool '{toolName}'."
                },
            JsonOptions);
    }
}
