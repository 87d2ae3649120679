using System.Text.Json;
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
}
