using System;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcDesigner.Services.AISupport;

/// <summary>
/// The operator names the AI schemas use (Equals, NotEquals, ...) for ConditionOperator, whose names
/// differ (Equal, NotEqual, ...): the contexts write the schemas' names, the edits take both.
/// </summary>
internal static class AiConditionOperators
{
    private static readonly string[] Names = ["Equals", "NotEquals", "GreaterThan", "GreaterThanOrEqual", "LessThan", "LessThanOrEqual"];

    public static string Name(ConditionOperator conditionOperator) => Names[(int)conditionOperator];

    public static ConditionOperator Parse(string? name)
    {
        int index = Array.FindIndex(Names, item => string.Equals(item, name?.Trim(), StringComparison.OrdinalIgnoreCase));
        return index >= 0 ? (ConditionOperator)index : Enum.Parse<ConditionOperator>(name ?? string.Empty, true);
    }
}
