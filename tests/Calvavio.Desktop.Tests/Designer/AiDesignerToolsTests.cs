using Calvavio.ErcDesigner.Services.AISupport;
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
}
