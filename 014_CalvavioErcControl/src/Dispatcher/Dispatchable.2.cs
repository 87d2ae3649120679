/*
 * Base for dispatched messages: an object id plus named attributes. Source and LogContext default
 * to the EventSourceContext values current when the instance is constructed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Calvavio.Logging;

namespace Calvavio.ErcControl.Dispatcher;

[Serializable]
public class Dispatchable
{
    public string ObjectId => _objectId;

    public bool IsOperatorRequest { get; set; }

    public string Source { get; set; } = EventSourceContext.Current;

    public string LogContext { get; set; } = EventSourceContext.CurrentSubject;

    public ReadOnlyDictionary<string, object> Attributes => _attributes.AsReadOnly();

    private readonly string _objectId;
    private readonly Dictionary<string, object> _attributes = new();

    /// <summary>
    /// Splits on '|': "lamp1|on|50" gives ObjectId "lamp1" and attributes "1"="on", "2"="50", all
    /// strings. Split always returns at least one element, so ObjectId is always set.
    /// </summary>
    protected Dispatchable(string stringMessage) 
    {
        var values = stringMessage.Split('|');
        if (values.Length > 0)
        {
            _objectId = values[0];
        }

        for (var idx = 1; idx < values.Length; idx++)
        {
            _attributes.Add(idx.ToString(), values[idx]);
        }
    }

    /// <summary>
    /// Keeps the caller's dictionary itself, so later changes the caller makes to it show up in
    /// Attributes.
    /// </summary>
    protected Dispatchable(string objectId, Dictionary<string, object> attributes)
    {
        _objectId = objectId;
        _attributes = attributes;
    }

    /// <summary>
    /// Dictionary.Add throws when name already exists.
    /// </summary>
    public void AddAttribute(string name, object value)
    {
        _attributes.Add(name, value);
    }

    /// <summary>
    /// The cast unboxes, so a stored int cannot be read as double. A wrong type throws
    /// InvalidCastException, and a missing name is logged and gives default(T).
    /// </summary>
    public T GetAttribute<T>(string name)
    {
        if (_attributes.ContainsKey(name))
        {
            return (T)_attributes[name];
        }

        TraceLog.Error($"Unknown Object Attribute '{name}' requested");
        return default(T);
    }

    /// <summary>
    /// A missing name returns false without logging. A failed cast is logged, returns false and
    /// leaves value at default(T).
    /// </summary>
    public bool TryGetAttribute<T>(string name, out T value)
    {
        value = default(T);
        if (_attributes.ContainsKey(name))
        {
            try
            {
                value = (T)_attributes[name];
                return true;
            }
            catch (Exception e)
            {
                TraceLog.Error($"Unable to cast attribute. Attribute: {name}, Value: {_attributes[name]}, Exception: {e.Message}");
                return false;
            }
        }
        return false;
    }

    public bool ContainsAttribute(string name)
    {
        return _attributes.ContainsKey(name);
    }
}
