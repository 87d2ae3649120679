using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Calvavio.ErcBasics.Types;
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

    private static T Make<T>(params (string Field, object? Value)[] fields)
    {
        var model = (T)RuntimeHelpers.GetUninitializedObject(typeof(T));
        foreach (var (field, value) in fields) typeof(T).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(model, value);
        return model;
    }
}
