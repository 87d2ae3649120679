/*
 * An action message: a Dispatchable tagged with an ActionType that JSON writes as its name, not
 * its number.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcControl.Dispatcher;

[Serializable]
public class DispatchableAction : Dispatchable
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ActionType ActionType { get; private set; }

    /// <summary>
    /// Goes through the '|'-splitting base constructor, so an id containing '|' is cut there and
    /// the rest becomes positional attributes.
    /// </summary>
    public DispatchableAction(string actionObjectId, ActionType actionType) : base(actionObjectId)
    {
        ActionType = actionType;
    }

    public DispatchableAction(string actionObjectId, ActionType actionType, Dictionary<string, object> attributes) : base(actionObjectId, attributes)
    {
        ActionType = actionType;
    }
}
