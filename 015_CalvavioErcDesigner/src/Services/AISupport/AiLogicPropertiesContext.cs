/*
 * Builds an anonymous object that describes where a logic component's settings live in the
 * Designer's properties panel. It combines the tab list, interaction details for interactive
 * tasks, script and wait navigation paths, and each applicable event with its designer path. The
 * values come from LogicPropertiesPresentation and the component's flags, and a null component
 * yields null.
 */
using System.Collections.Generic;
using System.Linq;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;

namespace Calvavio.ErcDesigner.Services.AISupport
{
    internal static class AiLogicPropertiesContext
    {
        internal static object? Describe(LogicComponentModel component)
        {
            if (component == null) return null;
            IReadOnlyList<string> tabs = LogicPropertiesPresentation.Tabs(component);
            object? interaction = component.IsInteractiveTask ? new
            {
                primaryTab = LogicPropertiesPresentation.PrimaryTab(component),
                completion = LogicPropertiesPresentation.CompletionLabel(component),
                completionMode = LogicPropertiesPresentation.CompletionMode(component),
                solvedDelaySeconds = component.ManualCompletion || !(component.SolvedDelaySeconds > 0d) ? null : (double?)component.SolvedDelaySeconds
            } : null;
            // Script support is reported only when the component can have a script and a custom
            // script is in use.
            bool scriptSupported = component.CanHaveScript && component.UseCustomScript;
            string? scriptPath = null;
            if (component.UseCustomScript)
            {
                // Only puzzles and operations get a path; other types report null even when they
                // use a custom script.
                scriptPath = component.PresentationType switch
                {
                    PresentationType.Puzzle => "Component Flow → Solved Condition → Edit",
                    PresentationType.Operation => "Properties → Add script → Edit",
                    _ => null
                };
            }
            string? artificialIntelligencePath = component.PresentationType == PresentationType.Puzzle && component.UseCustomScript ? "Properties → Use custom script → Edit" : null;
            string? waitPath = component.IsExperience ? "Component Flow → Wait" : null;
            var applicableEffects = component.ApplicableEvents.Select(effectEvent => new
            {
                name = effectEvent.Title,
                conditionId = effectEvent.ConditionId,
                designerPath = LogicPropertiesPresentation.EffectPath(component, effectEvent)
            }).Where(effect => effect.designerPath != null).ToArray();
            return new { tabs, interaction, scriptSupported, scriptPath, artificialIntelligencePath, waitPath, applicableEffects };
        }
    }
}
