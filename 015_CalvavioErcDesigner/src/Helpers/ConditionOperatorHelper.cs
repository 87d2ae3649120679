/*
 * Maps condition operators to display symbols by position. The operator's integer value indexes
 * the six-entry array, so values outside 0–5 throw IndexOutOfRangeException.
 */
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcDesigner.Helpers;

public static class ConditionOperatorHelper
{
    private static readonly string[] _operatorSymbols = ["==", "!=", ">", ">=", "<", "<="];
    public static string[] Symbols => _operatorSymbols;

    public static string GetSymbol(ConditionOperator conditionOperator) => _operatorSymbols[(int)conditionOperator];
 
    public static string GetSymbol(int conditionOperatorValue) => _operatorSymbols[conditionOperatorValue];
}
