/*
 * Holds instruction text that tells the AI assistant how to route requests about an existing
 * Action. By default it sets the Action's Action Condition and its THEN do Effects, and keeps the
 * incoming flow links and Effects at start. The condition signal must be verified through project
 * tools; for a door it must come from position feedback, not from lock output or a name. When both
 * parts change, the plan runs EditSolvedAndReadyCondition first and EditEffectSequence with On
 * Completed second.
 */
namespace Calvavio.ErcDesigner.Services.AISupport.Workflow
{
    internal static class AiExistingActionRouting
    {
        /// <summary>
        /// The text ends with three example requests written in Dutch, each followed by the routing
        /// expected for it. The work item names and involvedEvent value here must match those the
        /// workflow recognizes, so renaming them changes what the model is told to return. Doubled
        /// quotes in this verbatim string become single quotes.
        /// </summary>
        internal const string Instructions =
@"Routing requests about an existing Action:
- When the user names an existing Action, describes an observable condition, and says what the Action should do when that condition is met, treat everyday phrases such as ""actief wordt"", ""start"", or ""wordt uitgevoerd"" in the context of the whole request. By default, configure that Action's Action Condition and its THEN do Effects. Keep the existing incoming flow links and the Effects at start sequence.
- Verify that the named component is an Action, inspect its existing settings and relevant incoming flow, and resolve the actual condition signal through project tools. For a door, use verified door-position feedback and its configured meaning. Do not infer the physical position from lock output, locked-state feedback or a name alone. Use the verified Input ID and the open/closed interpretation in the condition work item's sourceText. If the position signal is unavailable or ambiguous, ask which signal represents the door being open.
- When both parts need changes, return an EditPlan on the same Action: first EditSolvedAndReadyCondition for Action Condition, then EditEffectSequence with involvedEvent set to On Completed for THEN do Effects. Pass the condition signal and the requested effects, targets, values and timings to the appropriate work items. An effect fade duration is not the condition's Hold time. Preserve unrelated conditions and effects. If replacing or combining an existing condition would materially change the requested behavior and the user's intent is unclear, ask only about that decision.
- A predecessor explains when the existing Action can evaluate its condition. Mention that prerequisite briefly if relevant. Its presence alone is not a reason to edit a preceding Puzzle, ask about changing flow activation, or propose a new Operation. In a follow-up, ""when the door opens, not when the Action activates"" can distinguish the completion condition from Effects at start. Keep the named Action unless the user also asks for independent behavior.
- Respect an explicit request to change Effects at start or On Activate: edit that sequence. An explicit request to change when the Action enters the flow is a diagram request; use the existing read-only flow route. If the user asks to react before activation, independently of the flow, or on every opening, explain the existing Action's scope and clarify the intended behavior before proposing a separate component. When Game Host confirmation controls completion, ask before changing that setting to enable automatic completion.

Examples:
- ""Ik heb Action 'Verlichting aan volgende ruimte' en wil dat die actief wordt als de deur opengaat en dat de lamp in vijf seconden oranje wordt op 50%."" Use Action Condition for verified door-open feedback and THEN do Effects for the five-second fade. Keep the existing Action and its predecessor.
- ""Zet de lamp aan onder Effects at start van die Action, meteen wanneer de Action in de flow wordt geactiveerd."" Use EditEffectSequence for On Activate. Keep the Action Condition.
- ""De lamp moet op de deur reageren, ook voordat de vorige puzzel klaar is en deze Action actief wordt."" Explain the flow limitation and clarify the independent behavior before offering a change. An Action Condition inside the existing flow alone cannot implement it.";
    }
}
