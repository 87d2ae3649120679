namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// Comparison of a condition. The number indexes the symbol table
    /// ["==","!=",">",">=","<","<="]; keep the values.
    /// </summary>
    public enum ConditionOperator
    {
        Equal = 0,
        NotEqual = 1,
        Greater = 2,
        GreaterOrEqual = 3,
        Less = 4,
        LessOrEqual = 5
    }
}
