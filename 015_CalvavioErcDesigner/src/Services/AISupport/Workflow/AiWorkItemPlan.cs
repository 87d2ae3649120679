/*
 * Holds the result of planning a user request as plain settable data. AiWorkItemPlan carries the
 * response kind, user-facing texts, validation messages and the list of AiPlannedWorkItem entries,
 * plus optional clarification and component-creation cards. The classes hold no logic and check
 * nothing, so which fields are filled for a given ResponseType is up to the code that fills them.
 */
using System;
using System.Collections.Generic;

namespace Calvavio.ErcDesigner.Services.AISupport.Workflow
{
    public sealed class AiWorkItemPlan
    {
        public string AnalysisType { get; set; }
        /// <summary>
        /// Both lists start as empty arrays, so a freshly created plan enumerates zero items
        /// instead of throwing; assigning null through the setter removes that guarantee.
        /// </summary>
        public IReadOnlyList<AiPlannedWorkItem> WorkItems { get; set; } = Array.Empty<AiPlannedWorkItem>();
        public IReadOnlyList<AiPlanValidationMessage> ValidationMessages { get; set; } = Array.Empty<AiPlanValidationMessage>();
        public string ResponseType { get; set; }
        public string ChatTitle { get; set; }
        public string Summary { get; set; }
        public string DirectAnswer { get; set; }
        public string GeneralQuestion { get; set; }
        public string ProjectSetupQuestion { get; set; }
        public bool NeedsConfirmation { get; set; }
        public string ConfirmationQuestion { get; set; }
        /// <summary>
        /// These reference-typed cards stay null unless set, so readers must test for null before
        /// using a proposal or clarification.
        /// </summary>
        public AiComponentCreationProposal CreationProposal { get; set; }
        public AiClarificationQuestion Clarification { get; set; }
    }

    public sealed class AiClarificationQuestion
    {
        public string Question { get; set; }
        public IReadOnlyList<AiClarificationOption> Options { get; set; } = Array.Empty<AiClarificationOption>();
    }

    public sealed class AiClarificationOption
    {
        public string Label { get; set; }
        public string Prompt { get; set; }
    }

    public sealed class AiComponentCreationProposal
    {
        public string ComponentType { get; set; }
        public string Name { get; set; }
        public string Mode { get; set; }
        public string OutputId { get; set; }
        public string InputId { get; set; }
        public string Reason { get; set; }
    }

    public sealed class AiPlannedWorkItem
    {
        public string StepId { get; set; }
        public string SourceText { get; set; }
        public string LogicComponentName { get; set; }
        public string LogicComponentType { get; set; }
        public string InvolvedEvent { get; set; }
        public string WorkType { get; set; }
        public string TaskState { get; set; }
    }

    public sealed class AiPlanValidationMessage
    {
        public string Severity { get; set; }
        public string Message { get; set; }
    }
}
