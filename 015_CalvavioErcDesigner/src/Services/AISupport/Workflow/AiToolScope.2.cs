/*
 * Names AI request routes: prompt analysis, general or setup advice, and one scope per Logic
 * Component edit area.
 */
namespace Calvavio.ErcDesigner.Services.AISupport.Workflow
{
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
    }
}
