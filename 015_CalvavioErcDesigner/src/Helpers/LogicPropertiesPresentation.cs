/*
 * Maps a logic component's flags and presentation type to the names of its properties tabs and
 * effect labels, so tab lists, completion text and effect paths all use the same strings.
 * PrimaryTab and EventTab decide which tab an effect belongs to, EffectLabel names the effect
 * slot, and EffectPath joins them with arrows.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.Helpers;

public static class LogicPropertiesPresentation
{
    public const string ConditionalEffects = "Conditional Effects";
    public const string ReadyConditions = "Ready conditions";
    public const string GamehostInformation = "Gamehost information";
    public const string Defaults = "Defaults";
    public const string AddScript = "Add script";
    public const string UseCustomScript = "Use custom script";
    internal const string ComponentFlow = "Component Flow";
    internal const string Effects = "Effects";
    internal const string ThenEffects = "THEN do Effects";
    internal const string EffectsAtStart = "Effects at start";
    internal const string EffectsOnReset = "Effects on reset";
    internal const string Wait = "Wait";
    internal const string SolvedCondition = "Solved Condition";
    internal const string ActionCondition = "Action Condition";

    /// <summary>
    /// Locks, switches and operations open on the Effects tab; every other component, and null,
    /// opens on Component Flow.
    /// </summary>
    internal static string PrimaryTab(LogicComponentModel? component) =>
        component is { IsLockOrSwitch: true } or { IsOperation: true }
            ? Effects
            : ComponentFlow;

    /// <summary>
    /// The property pattern fails on null, so a null component never shows ready conditions, and
    /// manual completion hides them as well.
    /// </summary>
    internal static bool ShowsReadyConditions(LogicComponentModel? component) =>
        component is { NeedsToBeReady: true, ManualCompletion: false };

    internal static IReadOnlyList<string> Tabs(LogicComponentModel? component)
    {
        if (component == null) return [];
        // The primary tab always comes first and the others follow in a fixed order; for example,
        // a puzzle that needs to be ready without manual completion gets Component Flow,
        // Conditional Effects, Ready conditions.
        var tabs = new List<string> { PrimaryTab(component) };
        if (component.PresentationType == PresentationType.Puzzle)
            tabs.Add(ConditionalEffects);
        if (component.IsInteractiveTask)
            tabs.Add(GamehostInformation);
        if (ShowsReadyConditions(component))
            tabs.Add(ReadyConditions);
        if (component.IsLockOrSwitch)
            tabs.Add(Defaults);
        return tabs;
    }

    internal static string CompletionLabel(LogicComponentModel component) =>
        component.PresentationType == PresentationType.Puzzle ? SolvedCondition : ActionCondition;

    internal static string CompletionMode(LogicComponentModel component)
    {
        // Manual completion takes precedence over a custom script when both are set.
        if (component.ManualCompletion) return "Game Host confirmation";
        return component.UseCustomScript ? "Custom script" : "All configured conditions";
    }

    /// <summary>
    /// Returns null for any pairing not listed, which EffectPath turns into a null path. Lock and
    /// Switch read the same events differently: Unlock is "Effects when locked" for a Lock but
    /// "Effects when turned on" for a Switch.
    /// </summary>
    internal static string? EffectLabel(PresentationType componentType, EventType eventType) =>
        (componentType, eventType) switch
        {
            (PresentationType.Task, EventType.Start) => EffectsAtStart,
            (PresentationType.Task, EventType.Complete) => ThenEffects,
            (PresentationType.Puzzle, EventType.Start or EventType.TaskStarted) => EffectsAtStart,
            (PresentationType.Puzzle, EventType.Complete or EventType.TaskEnded) => ThenEffects,
            (PresentationType.Puzzle, EventType.Change or EventType.OnCondition) => ThenEffects,
            (PresentationType.Puzzle, EventType.Reset) => EffectsOnReset,
            (PresentationType.InteractiveTask, EventType.Start) => EffectsAtStart,
            (PresentationType.Wait, EventType.Start) => EffectsAtStart,
            (PresentationType.Wait, EventType.Reset) => EffectsOnReset,
            (PresentationType.Operation, EventType.Unlock or EventType.LockOpened) => EffectsAtStart,
            (PresentationType.Lock, EventType.Unlock or EventType.LockClosed) => "Effects when locked",
            (PresentationType.Lock, EventType.FinalUnlock or EventType.LockOpened) => "Effects when unlocked",
            (PresentationType.Switch, EventType.Unlock or EventType.LockOpened) => "Effects when turned on",
            (PresentationType.Switch, EventType.FinalUnlock or EventType.LockClosed) => "Effects when turned off",
            _ => null
        };

    internal static string ConditionalEffectLabel(EventModel effectEvent) =>
        ConditionalEffectLabel(effectEvent.ConditionId);

    internal static string ConditionalEffectLabel(string conditionId) => $"Conditional effect {conditionId}";

    /// <summary>
    /// Change and OnCondition events belong to the Conditional Effects tab whatever the component
    /// type; all other events go to the primary tab.
    /// </summary>
    internal static string EventTab(LogicComponentModel component, EventModel effectEvent) =>
        effectEvent.EventType is EventType.Change or EventType.OnCondition ? ConditionalEffects : PrimaryTab(component);

    internal static string? EffectPath(LogicComponentModel component, EventModel effectEvent)
    {
        var action = EffectLabel(component.PresentationType, effectEvent.EventType);
        if (action == null) return null;
        var tab = EventTab(component, effectEvent);
        // Conditional events get the condition label as a middle step; for example, a puzzle
        // OnCondition event with ConditionId "2" gives "Conditional Effects → Conditional effect 2
        // → THEN do Effects".
        return effectEvent.EventType is not (EventType.Change or EventType.OnCondition)
            ? $"{tab} → {action}"
            : $"{tab} → {ConditionalEffectLabel(effectEvent)} → {action}";
    }
}
