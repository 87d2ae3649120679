/*
 * Resolves a free-form event name to one of a logic component's applicable events. Parse first
 * compares the name with each event's presented label, its title and its designer path. If none of
 * these match, it strips whitespace, uppercases the name, extracts a positive condition number and
 * maps the remaining keyword to an EventType. Find then searches ApplicableEvents for that type or
 * for the designer type the older name maps to. For On Condition events it also requires the
 * condition ID to match.
 */
using System;
using System.Globalization;
using System.Linq;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;

namespace Calvavio.ErcDesigner.Services.AISupport;

/// <summary>
/// When this comes from the text fallback, ConditionId is either null or the canonical string of a
/// positive integer, and it is only set for condition keywords.
/// </summary>
internal sealed record AiEventSelector(EventType EventType, string? ConditionId);

internal static class AiEventNameParser
{
    internal static EventModel? Find(LogicComponentModel component, string? eventName)
    {
        if (component == null || string.IsNullOrWhiteSpace(eventName)) return null;
        return Find(component, Parse(eventName, component));
    }

    internal static EventModel? Find(LogicComponentModel component, AiEventSelector selector)
    {
        EventType designerType = DesignerEventType(component, selector.EventType);
        // An Unknown selector returns null without a scan. The ID check applies only when the
        // designer type is OnCondition: (Condition, "2") matches an OnCondition item whose
        // ConditionId is "2", while Start on a lock matches a Start or LockClosed item.
        return selector.EventType == EventType.Unknown ? null : component.ApplicableEvents.FirstOrDefault(item => (item.EventType == selector.EventType || item.EventType == designerType) && (designerType != EventType.OnCondition || item.ConditionId == selector.ConditionId));
    }

    /// <summary>
    /// The type the Designer builds (LogicComponentViewModel.BuildFullEventList, CreateOnConditionEvent) for an
    /// older event name; EventModel titles these On Activate, On Start, On Completed and On Condition (n). A virtual
    /// lock's On Start is its becoming locked and On Stop unlocked; a switch's On Start is on and On Stop off.
    /// </summary>
    private static EventType DesignerEventType(LogicComponentModel component, EventType eventType) => eventType switch
    {
        EventType.Activate => EventType.TaskStarted,
        EventType.Start => component.IsOperation || component.IsSwitch ? EventType.LockOpened : component.IsLock ? EventType.LockClosed : EventType.TaskStarted,
        EventType.Stop => component.IsLock ? EventType.LockOpened : component.IsSwitch ? EventType.LockClosed : eventType,
        EventType.Complete => EventType.TaskEnded,
        EventType.Condition => EventType.OnCondition,
        _ => eventType
    };

    internal static AiEventSelector Parse(string? eventName, LogicComponentModel? component = null)
    {
        if (component != null && !string.IsNullOrWhiteSpace(eventName))
        {
            // "->" is replaced before '>' because replacing '>' first would leave "-→" behind.
            string presented = eventName.Trim().Replace("->", "→").Replace('>', '→');
            // Rebuilds the path with single " → " separators, so "Flow>Solved" compares equal to
            // "Flow → Solved".
            string path = string.Join(" → ", presented.Split('→', StringSplitOptions.TrimEntries));
            foreach (EventModel candidate in component.ApplicableEvents)
            {
                string presentation = candidate.EventType is EventType.Condition or EventType.OnCondition
                    ? LogicPropertiesPresentation.ConditionalEffectLabel(candidate)
                    : LogicPropertiesPresentation.EffectLabel(component.PresentationType, candidate.EventType);
                // The first matching event in ApplicableEvents order wins.
                if (string.Equals(presented, presentation, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(presented, candidate.Title, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(path, LogicPropertiesPresentation.EffectPath(component, candidate), StringComparison.OrdinalIgnoreCase))
                    return new(candidate.EventType, candidate.ConditionId);
            }
        }
        // "On Condition (3)" becomes "ONCONDITION(3)" here.
        string normalized = new string((eventName ?? string.Empty).Where(character => !char.IsWhiteSpace(character)).ToArray()).ToUpperInvariant();
        // A bare number such as "3" or "(3)" is taken to mean condition 3.
        if (TryNormalizeConditionId(normalized, out string? conditionId)) return new(EventType.Condition, conditionId);
        // A trailing parenthesised number is split off, so "ONCONDITION(3)" leaves "ONCONDITION"
        // with ID "3".
        int opening = normalized.LastIndexOf('(');
        if (opening >= 0 && normalized.EndsWith(')') &&
            TryNormalizeConditionId(normalized[(opening + 1)..^1], out conditionId))
            normalized = normalized[..opening];
        else
        {
            // Otherwise everything from the first digit must parse, so "CONDITION3" becomes
            // "CONDITION" with "3", while "ON2X" keeps its text unchanged.
            int digit = normalized.IndexOfAny("0123456789".ToCharArray());
            if (digit >= 0 && TryNormalizeConditionId(normalized[digit..], out conditionId))
                normalized = normalized[..digit];
        }
        // Dropping the ON prefix lets "ONSTART" and "START" map to the same value.
        if (normalized.StartsWith("ON", StringComparison.Ordinal)) normalized = normalized[2..];
        // Only the condition keywords keep the extracted number; "START3" yields Start and the 3
        // is discarded.
        return normalized switch
        {
            "ACTIVATE" => new(EventType.Activate, null),
            "COMPLETE" or "COMPLETED" => new(EventType.Complete, null),
            "RESET" => new(EventType.Reset, null),
            "START" => new(EventType.Start, null),
            "STOP" => new(EventType.Stop, null),
            "CONDITION" or "CONDITIONALEFFECT" or "CONDITIONALEFFECTS" => new(EventType.Condition, conditionId),
            _ => new(EventType.Unknown, null)
        };
    }

    /// <summary>
    /// Accepts plain digits, optionally in parentheses; signs, zero and out-of-range values are
    /// rejected, and "007" is canonicalised to "7".
    /// </summary>
    private static bool TryNormalizeConditionId(string? value, out string? conditionId)
    {
        string? text = value?.Trim();
        if (text?.StartsWith('(') == true && text.EndsWith(')')) text = text[1..^1];
        if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int id) && id > 0)
        {
            conditionId = id.ToString(CultureInfo.InvariantCulture);
            return true;
        }
        conditionId = null;
        return false;
    }
}
