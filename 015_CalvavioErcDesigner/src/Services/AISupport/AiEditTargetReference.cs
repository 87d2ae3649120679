/*
 * Recognises the fixed placeholder name for a not-yet-created On Condition event, ignoring
 * surrounding whitespace and letter case.
 */
using System;

namespace Calvavio.ErcDesigner.Services.AISupport;

internal static class AiEditTargetReference
{
    public const string NewConditionalEvent = "New On Condition event";

    public static bool IsNewConditionalEvent(string? eventName) =>
        string.Equals(eventName?.Trim(), NewConditionalEvent, StringComparison.OrdinalIgnoreCase);
}
