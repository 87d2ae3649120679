/*
 * Holds one AI workflow outcome as settable properties: the conversation id, the assistant's reply
 * text, a work-item plan and an edit proposal.
 */
namespace Calvavio.ErcDesigner.Services.AISupport.Workflow
{
    public sealed class AiWorkflowResult
    {
        public string ConversationId { get; set; }
        public string AssistantMessage { get; set; }
        public AiWorkItemPlan Plan { get; set; }
        public AiEditProposal EditProposal { get; set; }
    }
}
