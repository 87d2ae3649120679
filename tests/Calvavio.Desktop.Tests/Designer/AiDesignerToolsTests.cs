using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Services.AISupport;
using Calvavio.ErcDesigner.Services.AISupport.Tools;
using Calvavio.ErcDesigner.Services.AISupport.Workflow;
using Xunit;

namespace Calvavio.Desktop.Tests.Designer;

/// <summary>
/// The project tools read RoomDirector.Instance, which cannot be built without WPF; the chat runs
/// as AISupportViewModel sends it: the orchestrator over the stub client (AiSupport:BaseUrl empty)
/// and the Designer's tool service.
/// </summary>
[Collection("Designer")]
public class AiDesignerToolsTests
{
    [Fact]
    public async Task AChatPromptIsAnsweredDirectlyThroughTheStub()
    {
        var orchestrator = new AiWorkItemOrchestrator(new StubAiSupportClient(), new AiDesignerToolService());
        var phases = new List<string>();

        var result = await orchestrator.RunWorkflowAsync("Which objects does my project have?", null, CancellationToken.None,
            (title, _) => { if (title != null) phases.Add(title); });

        Assert.Equal("DirectAnswer", result.Plan.ResponseType);
        Assert.Equal("Test Local AI Assistant", result.Plan.ChatTitle);
        Assert.StartsWith("This is the local stub client.", result.AssistantMessage);
        Assert.Null(result.EditProposal);
        Assert.Equal(["Thinking..."], phases);
    }

    [Fact]
    public void APlayMediaCallWithItsFileValidatesAndTakesTheScriptsSixArguments()
    {
        // Without objectId: checking it reads the open project (RoomDirector, which needs WPF).
        var request = new AiToolRequest { ToolName = "Function_ValidateJson", Arguments = new()
        {
            ["FunctionJson"] = JsonSerializer.SerializeToElement("""
                {"function":"playMedia","arguments":{"startTimeSecs":0,"mediaFile":"intro.mp4","startPosSecs":0,"volume":null,"loop":false}}
                """),
        } };

        using var result = JsonDocument.Parse(new AiDesignerToolService().Execute(request).Output!);

        Assert.Equal(["Missing required argument 'objectId'."], result.RootElement.GetProperty("errors").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal(6, AiFunctionReferenceTools.GetFunctionParameters(AiFunctionReferenceTools.GetCommand("playMedia")!).Count);
    }

    /// <summary>A playPattern call without its optional arguments converts with the schema's defaults (100 percent, speed 1).</summary>
    [Fact]
    public void APatternCallWithoutItsOptionalArgumentsConvertsToTheScriptCall()
    {
        var lamp = (LightModel)RuntimeHelpers.GetUninitializedObject(typeof(LightModel));
        typeof(ObjectModel).GetField("_id", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(lamp, "Lamp");
        using var room = RoomDirector.UseIsolatedInstance(Make<RoomDirector>(("_objectCollection", new ObservableCollection<ObjectModel> { lamp })));
        var request = new AiToolRequest { ToolName = "Function_ConvertJsonToJavascript", Arguments = new()
        {
            ["FunctionJson"] = JsonSerializer.SerializeToElement("""
                {"function":"playPattern","arguments":{"objectId":"Lamp","startTimeSecs":2,"patternFile":"Glow.rxeffect","loop":true}}
                """),
        } };

        using var result = JsonDocument.Parse(new AiDesignerToolService().Execute(request).Output!);

        Assert.Equal("playPattern('Lamp', 2, 'Glow.rxeffect', true, 100, 1)", result.RootElement.GetProperty("javascript").GetString());
    }

    /// <summary>Two arrows into one component are its prerequisites; one component's two outgoing arrows are not.</summary>
    [Fact]
    public void TheSkillAnalysisNamesATargetsIncomingPrerequisites()
    {
        AiSkillLevelAnalysis.Edge Arrow(string from, string to) => new(from, from, to, to, false, []);
        var analysis = JsonSerializer.SerializeToElement(AiSkillLevelAnalysis.Build(
            [("RoomStart", "Room Start"), ("A", "A"), ("B", "B"), ("Door", "Door")],
            [Arrow("RoomStart", "A"), Arrow("RoomStart", "B"), Arrow("A", "Door"), Arrow("B", "Door")], []));

        var prerequisite = Assert.Single(analysis.GetProperty("levels")[0].GetProperty("multipleIncomingPrerequisites").EnumerateArray());
        Assert.Equal("Door", prerequisite.GetProperty("target").GetProperty("id").GetString());
        Assert.Equal(["A", "B"], prerequisite.GetProperty("sources").EnumerateArray().Select(source => source.GetProperty("id").GetString()));
    }

    /// <summary>
    /// A Puzzle with the events LogicComponentViewModel.BuildFullEventList and CreateOnConditionEvent build, titled by
    /// EventModel. Their constructors (CommandSequenceModel, ScriptModel), TryApply's and GetEffectSequence's lookup of
    /// the component (RoomDirector) and the effects (CommandSequenceModel, which ApplyOperation's ReplaceEffectSequence
    /// clears) need WPF: the models are made uninitialized, ReplaceEffectSequence is followed up to its AiEventNameParser.Find,
    /// and the conditional edits go to ApplyConditionalEvent as ApplyOperation hands them on.
    /// </summary>
    [Fact]
    public void TheAssistantFindsReadsAndEditsTheEventsTheDesignerBuilds()
    {
        var events = new ObservableCollection<EventModel>(new[] { EventType.TaskStarted, EventType.TaskEnded, EventType.SolutionFocus, EventType.OnCondition }
            .Select(type => Make<EventModel>(("_eventType", type), ("_conditionId", type == EventType.OnCondition ? "1" : null), ("_conditions", new ObservableCollection<ConditionModel> { new() }))));
        var puzzle = Make<LogicComponentModel>(("_presentationType", PresentationType.Puzzle), ("_events", events));
        foreach (var item in events) item.SetPresentationType(PresentationType.Puzzle);
        var conditional = events[3];

        Assert.All(events, item => Assert.Same(item, AiEventNameParser.Find(puzzle, item.Title)));
        Assert.Same(events[1], AiEventNameParser.Find(puzzle, "Completed"));
        Assert.Same(conditional, AiEventNameParser.Find(puzzle, "Conditional effect 1"));
        Assert.Equal(["Component Flow → Effects at start", "Component Flow → THEN do Effects", "Conditional Effects → Conditional effect 1 → THEN do Effects"],
            JsonSerializer.SerializeToElement(AiLogicPropertiesContext.Describe(puzzle)).GetProperty("applicableEffects").EnumerateArray().Select(e => e.GetProperty("designerPath").GetString()));

        void Edit(string kind) => typeof(AiEditApplicationService).GetMethod("ApplyConditionalEvent", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null,
            [puzzle, kind, JsonSerializer.SerializeToElement(new { conditionId = "1", afterConditions = Array.Empty<object>() })]);
        Edit("UpdateConditionalEvent");
        Assert.Empty(conditional.Conditions);
        Edit("DeleteConditionalEvent");
        Assert.DoesNotContain(conditional, puzzle.Events);
    }

    /// <summary>The prompts' On Start/On Stop of a virtual lock (locked/unlocked) and switch (on/off), as the Designer builds them.</summary>
    [Fact]
    public void AVirtualLocksAndSwitchsOnStartAndOnStopAreFound()
    {
        foreach (var (type, onStart, onStop) in new[] { (PresentationType.Lock, EventType.LockClosed, EventType.LockOpened), (PresentationType.Switch, EventType.LockOpened, EventType.LockClosed) })
        {
            var events = new ObservableCollection<EventModel>(new[] { EventType.LockOpened, EventType.LockClosed }.Select(item => Make<EventModel>(("_eventType", item))));
            var component = Make<LogicComponentModel>(("_presentationType", type), ("_lockType", LockType.Virtual), ("_switchType", SwitchType.Virtual), ("_events", events));
            foreach (var item in events) item.SetPresentationType(type);

            Assert.Equal(onStart, AiEventNameParser.Find(component, "On Start")?.EventType);
            Assert.Equal(onStop, AiEventNameParser.Find(component, "On Stop")?.EventType);
        }
    }

    /// <summary>
    /// GetEffectSequence's CommandModel and the edit's Color converter are WPF types (PresentationCore); the colour goes as
    /// far as it runs without them: a script's setLight read back as GetEffectSequence writes a colour, then checked
    /// unchanged and as a new colour (a null objectId keeps the open project, RoomDirector, out).
    /// </summary>
    [Fact]
    public void ALightColourIsReadBackAndCheckedAsTheSchemasHtmlColour()
    {
        JsonElement Run(string tool, string argument, string value) => JsonDocument.Parse(new AiDesignerToolService().Execute(new AiToolRequest
            { ToolName = tool, Arguments = new() { [argument] = JsonSerializer.SerializeToElement(value) } }).Output!).RootElement;
        string effect = Run("Function_ConvertJavascriptToJson", "Javascript", "setLight(null, 0, 0x0000FF, null, 100)").GetProperty("normalizedFunction").GetRawText();

        Assert.Contains("\"rgbColor\":\"#0000FF\"", effect);
        string[] Errors(string color) => Run("Function_ValidateJson", "FunctionJson", effect.Replace("#0000FF", color)).GetProperty("errors").EnumerateArray().Select(e => e.GetString()!).ToArray();
        Assert.Equal(["Argument 'objectId' cannot be null."], Errors("#0000FF"));
        Assert.Equal(["Argument 'objectId' cannot be null."], Errors("#ff8800"));
        Assert.Equal("Argument 'rgbColor' must be an HTML color #RRGGBB, such as #0000FF for blue.", Errors("0x0000FF")[1]);
    }

    /// <summary>
    /// The schemas' operator names and ConditionOperator's own, on an update (a create's new EventModel needs WPF), and the
    /// conditional-events context writing the schemas' names; ConditionModel reads the open project's objects, here none.
    /// </summary>
    [Fact]
    public void AConditionalEffectTakesTheSchemasOperatorNames()
    {
        using var room = RoomDirector.UseIsolatedInstance(Make<RoomDirector>(("_objectCollection", new ObservableCollection<ObjectModel>())));
        var conditional = Make<EventModel>(("_eventType", EventType.OnCondition), ("_conditionId", "1"), ("_conditions", new ObservableCollection<ConditionModel>()));
        var puzzle = Make<LogicComponentModel>(("_presentationType", PresentationType.Puzzle), ("_events", new ObservableCollection<EventModel> { conditional }));

        Apply(puzzle, """
            {"editActions":[{"kind":"UpdateConditionalEvent","logicComponentName":"Safe","conditionId":"1","afterConditions":[
             {"objectId":"in1","conditionOperator":"NotEquals","value":"0"},{"objectId":"in1","conditionOperator":"GreaterThanOrEqual","value":"2"},
             {"objectId":"in1","conditionOperator":"Less","value":"5"}]}]}
            """);

        Assert.Equal([ConditionOperator.NotEqual, ConditionOperator.GreaterOrEqual, ConditionOperator.Less], conditional.Conditions.Select(c => c.ConditionOperator));
        var context = typeof(AiConditionalEventsWorkItemPrompt).GetMethod("CreateConditionalEventResult", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [conditional]);
        Assert.Equal(["NotEquals", "GreaterThanOrEqual", "LessThan"], JsonSerializer.SerializeToElement(context).GetProperty("conditions").EnumerateArray().Select(c => c.GetProperty("conditionOperator").GetString()));
    }

    /// <summary>
    /// An answer whose CreateConditionalEvent was refused (so it made no event) also replaces the effects of
    /// "New On Condition event": that replace is refused instead of reaching the existing conditional effect.
    /// </summary>
    [Fact]
    public void ANewConditionalEffectsReplaceWithoutItsCreateLeavesTheOtherConditionalEffects()
    {
        var conditional = Make<EventModel>(("_eventType", EventType.OnCondition), ("_conditionId", "1"));
        var puzzle = Make<LogicComponentModel>(("_presentationType", PresentationType.Puzzle), ("_name", "Safe"), ("_events", new ObservableCollection<EventModel> { conditional }));

        var refused = Assert.Throws<TargetInvocationException>(() => Apply(puzzle,
            """{"editActions":[{"kind":"ReplaceEffectSequence","logicComponentName":"Safe","eventName":"New On Condition event","afterEffectSequence":{"effects":[]}}]}"""));

        Assert.Equal("Event 'New On Condition event' was not found on Logic Component 'Safe'.", Assert.IsType<InvalidOperationException>(refused.InnerException).Message);
    }

    [Fact]
    public void TheSolvedConditionsAndTheirMatchRuleAreApplied()
    {
        using var room = RoomDirector.UseIsolatedInstance(Make<RoomDirector>(("_objectCollection", new ObservableCollection<ObjectModel>())));
        var puzzle = Make<LogicComponentModel>(("_presentationType", PresentationType.Puzzle), ("_solvedConditions", new ObservableCollection<ConditionModel>()));

        Apply(puzzle, """
            {"editActions":[{"kind":"UpdateSolvedConditions","logicComponentName":"Safe","afterSolvedConditions":[{"objectId":"dial","conditionOperator":"GreaterThanOrEqual","value":"3"}]},
             {"kind":"UpdateSolvedConditionMatch","logicComponentName":"Safe","afterSolvedConditionMatch":"Any"}]}
            """);

        Assert.Equal(("dial", ConditionOperator.GreaterOrEqual, "3"), puzzle.SolvedConditions.Select(c => (c.ObjectId, c.ConditionOperator, c.Value)).Single());
        Assert.Equal(ConditionMatch.Any, puzzle.SolvedConditionMatch);
    }

    /// <summary>
    /// The operations AiWorkItemOrchestrator.CreateEditProposal reads from a work item's answer, applied as TryApply applies
    /// them (its FindComponent reads LogicComponentViewModel and its Capture the effects, which need WPF).
    /// </summary>
    private static void Apply(LogicComponentModel component, string answer)
    {
        var operations = typeof(AiWorkItemOrchestrator).GetMethod("ReadOperations", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [JsonDocument.Parse(answer).RootElement, null]);
        var created = new Dictionary<LogicComponentModel, EventModel>();
        foreach (var operation in (IEnumerable<AiLogicEditOperation>)operations!)
            typeof(AiEditApplicationService).GetMethod("ApplyOperation", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [component, operation, created]);
    }

    private static T Make<T>(params (string Field, object? Value)[] fields)
    {
        var model = (T)RuntimeHelpers.GetUninitializedObject(typeof(T));
        foreach (var (field, value) in fields) typeof(T).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(model, value);
        return model;
    }
}
