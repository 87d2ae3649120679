/*
 * Lists isolated analyzer scopes. Members take implicit values from zero, so AnalyseUserPrompt is
 * the default, and reordering the members changes their numeric values.
 */
namespace Calvavio.ErcDesigner.Services.AISupport.Workflow;

/// <summary>
/// Read-only directions for Designer-hosted isolated analyzer calls.
/// They identify scopes already allowed by the workflow; they do not grant
/// apply, setup, hardware or file-write authority.
/// </summary>
public enum AiToolScope
{
    AnalyseUserPrompt,
    GeneralErcInformation,
    ProjectSetupAdvice,
    EditLogicComponentGeneral,
    EditSolvedAndReadyCondition,
    EditGameHostInformation,
    EditConditionalEvents,
    EditEffectSequence,
    EditScript,
    Unknown
}
