/*
 * A command variant of Dispatchable that adds a CommandType set at construction and serialized to
 * JSON by name. The string constructor splits a pipe-separated message into an id and attributes.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.Logging;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Calvavio.ErcControl.Dispatcher;

[Serializable]
public class DispatchableCommand : Dispatchable
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public CommandType CommandType { get; private set; }

    public DispatchableCommand(string commandObjectId, CommandType commandType) : base(commandObjectId)
    {
        CommandType = commandType;
    }
    public DispatchableCommand(string commandObjectId, CommandType commandType, Dictionary<string, object> attributes) : base(commandObjectId, attributes)
    {
        CommandType = commandType;
    }
}
