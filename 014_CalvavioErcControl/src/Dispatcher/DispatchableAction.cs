/*
 * An action variant of Dispatchable that adds an ActionType set at construction and serialized to
 * JSON by name. The string constructor splits a pipe-separated message into an object id and
 * positional attributes.
 */
using Calvavio.ErcBasics.Types;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Calvavio.ErcControl.Dispatcher
{
    [Serializable]
    public class DispatchableAction : Dispatchable
    {
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ActionType ActionType { get; private set; }

        public DispatchableAction(string actionObjectId, ActionType actionType) : base(actionObjectId)
        {
            this.ActionType = actionType;
        }
        public DispatchableAction(string actionObjectId, ActionType actionType, Dictionary<string, object> attributes) : base(actionObjectId, attributes)
        {
            this.ActionType = actionType;
        }
    };
}
