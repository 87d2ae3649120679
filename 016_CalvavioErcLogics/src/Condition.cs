namespace Calvavio.ErcLogics;
//
// Condition.cs
//
using System;
using System.Globalization;

using Calvavio.ErcBasics;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Serilog;

/// <summary>
/// Condition class describes an effecting condition for the game logic.
/// </summary>
internal class Condition
{
    #region Variables

    /// <summary>
    /// Condition ID
    /// </summary>
    private readonly string _objectId;

    /// <summary>
    /// Value of the rule
    /// </summary>
    private readonly string _value;

    /// <summary>
    /// Operator of the rule
    /// </summary>
    private readonly ConditionOperator _operator;

    /// <summary>
    /// Condition ID
    /// </summary>
    public string ObjectId
    {
        get
        {
            return _objectId;
        }
    }

    #endregion // Variables

    #region Constructors

    /// <summary>
    /// Constructs the physical IO condition item.
    /// </summary>
    /// <param name="cfgCondition">Configuration condition.</param>
    public Condition(CfgCondition cfgCondition)
    {
        _objectId = cfgCondition.ObjectId;
        _operator = cfgCondition.ConditionOperator;
        _value = cfgCondition.Value ?? string.Empty;
    }

    #endregion // Constructors

    #region Properties

    /// <summary>
    /// Solves if the condition has been confirmed.
    /// </summary>
    /// <returns>True, when condition had been confirmed.</returns>
    public bool IsSolved
    {
        get
        {
            //
            // First get the values, which are exposed available
            // (which are feedbacks or logic values)
            //
            object actualObj = ActualValueStore.Instance.GetValue(_objectId);

            if (actualObj == null)
            {
                return false;
            }

            try
            {
                //------------------------------------------------
                // Safe extraction: supports byte, ushort, uint, int, Interpreted
                //------------------------------------------------
                object comparableValue = ExtractComparableValue(actualObj);
                //------------------------------------------------
                // Now, try to compare the condition "_value" with the actual value "comparableValue"
                // So do some more value conversions, to get the correct values to compare them...
                //------------------------------------------------
                if (comparableValue is string actualAsString)
                {
                    // Variables are kept as strings; where both sides are numbers, the order
                    // operators compare them as numbers.
                    bool numbers = double.TryParse(actualAsString, NumberStyles.Float, CultureInfo.InvariantCulture, out double actualAsNumber)
                        & double.TryParse(_value, NumberStyles.Float, CultureInfo.InvariantCulture, out double expectedAsNumber);
                    return _operator switch
                    {
                        ConditionOperator.Equal => (actualAsString == _value) ,
                        ConditionOperator.NotEqual => (actualAsString != _value) ,
                        ConditionOperator.Greater => numbers && actualAsNumber > expectedAsNumber ,
                        ConditionOperator.GreaterOrEqual => numbers && actualAsNumber >= expectedAsNumber ,
                        ConditionOperator.Less => numbers && actualAsNumber < expectedAsNumber ,
                        ConditionOperator.LessOrEqual => numbers && actualAsNumber <= expectedAsNumber ,
                        _ => false ,
                    };
                }

                // Handle numeric comparisons (most common case = uint)
                if (comparableValue is uint actualAsUint
                    && uint.TryParse(_value, out uint expectedAsUint))
                {
                    return _operator switch
                    {
                        ConditionOperator.Equal => (actualAsUint == expectedAsUint) ,
                        ConditionOperator.NotEqual => (actualAsUint != expectedAsUint) ,
                        ConditionOperator.Greater => (actualAsUint > expectedAsUint) ,
                        ConditionOperator.GreaterOrEqual => (actualAsUint >= expectedAsUint) ,
                        ConditionOperator.Less => (actualAsUint < expectedAsUint) ,
                        ConditionOperator.LessOrEqual => (actualAsUint <= expectedAsUint) ,
                        _ => false ,
                    };
                }

                // Handle signed numeric comparisons (int, short)
                if (comparableValue is long actualAsLong
                    && long.TryParse(_value, out long expectedAsLong))
                {
                    return _operator switch
                    {
                        ConditionOperator.Equal => (actualAsLong == expectedAsLong) ,
                        ConditionOperator.NotEqual => (actualAsLong != expectedAsLong) ,
                        ConditionOperator.Greater => (actualAsLong > expectedAsLong) ,
                        ConditionOperator.GreaterOrEqual => (actualAsLong >= expectedAsLong) ,
                        ConditionOperator.Less => (actualAsLong < expectedAsLong) ,
                        ConditionOperator.LessOrEqual => (actualAsLong <= expectedAsLong) ,
                        _ => false ,
                    };
                }
                return false;
            }
            catch (Exception ex)
            {
                // Just to be sure, when some error occurred...
                Log.Error(ex, "Error in condition evaluation. Condition: {@Condition}, ActualObj: {ActualObj}", this, actualObj);
            }

            return false;
        }
    }
    #endregion // Properties

    #region Private Methods

    private static object ExtractComparableValue(object actualObj)
    {
        return actualObj switch
        {
            byte b => (uint)b ,
            ushort us => (uint)us ,
            uint ui => ui , // Already uint
            int i => (long)i ,
            short s => (long)s ,
            char c => (uint)c ,
            Interpreted interp => interp.Value ,
            string str => str,
            _ => actualObj.ToString() ,  // fallback
        };
    }
    #endregion
}
