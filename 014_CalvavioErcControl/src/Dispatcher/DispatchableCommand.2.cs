/*
 * A command message: a Dispatchable tagged with a CommandType that JSON writes as its name, not
 * its number.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcControl.Dispatcher;

[Serializable]
public class DispatchableCommand : Dispatchable
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public CommandType CommandType { get; private set; }

    /// <summary>
    /// Goes through the '|'-splitting base constructor, so an id containing '|' is cut there and
    /// the rest becomes positional attributes.
    /// </summary>
    public DispatchableCommand(string commandObjectId, CommandType commandType) : base(commandObjectId)
    {
        CommandType = commandType;
    }

    public DispatchableCommand(string commandObjectId, CommandType commandType, Dictionary<string, object> attributes) : base(commandObjectId, attributes)
    {
        CommandType = commandType;
    }
}
