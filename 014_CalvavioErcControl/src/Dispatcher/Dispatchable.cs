/*
 * Base class for actions and commands. It holds an object id, a dictionary of named attributes,
 * and the logging source and subject taken from EventSourceContext when the object is created. It
 * can be built from a pipe-separated string, where the first part becomes the object id and each
 * later part becomes a string attribute keyed by its position. It can also be built from an id and
 * an existing dictionary. Attribute reads cast the stored object to the requested type and do not
 * convert it.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Serialization;

namespace Calvavio.ErcControl.Dispatcher;

[Serializable]
public class Dispatchable
{
    /// <summary>
    /// The module logic that produced the request. Captured at construction from the ambient
    /// <see cref="EventSourceContext"/> (set by the request cycle when it invokes logic code), so every
    /// derived event can be attributed to its configuration element without re-minting scopes per operator
    /// action or per changed value. Null when the request did not originate from logic code.
    /// </summary>
    public string Source { get; set; } = EventSourceContext.Current;

    /// <summary>
    /// The configuration element that was handled within the source (e.g. the commanded output id).
    /// Captured alongside <see cref="Source"/>; used as log subject so ChangeIndication events can be correlated
    /// to the configuration element that read the value.
    /// </summary>
    public string LogContext { get; set; } = EventSourceContext.CurrentSubject;

    private readonly string _objectId;
    public string ObjectId => _objectId;

    /// <summary>
    /// Marks an action as a direct operator/client request rather than a logic-mediated one. Set true for actions
    /// enqueued by the ICP/IEC action handlers so logic can distinguish external requests from its own actions.
    /// </summary>
    public bool IsOperatorRequest { get; set; }

    /// <summary>
    /// A read-only wrapper over the live dictionary, so attributes added later with AddAttribute
    /// show through it.
    /// </summary>
    public ReadOnlyDictionary<string, object> Attributes => _attributes.AsReadOnly();

    private readonly Dictionary<string, object> _attributes = new Dictionary<string, object>();

    protected Dispatchable(string stringMessage)
    {
        var parameters = stringMessage.Split('|');
        if (parameters.Length > 0)
        {
            _objectId = parameters[0];
        }
        for (int i = 1; i < parameters.Length; i++)
        {
            // Example: "A|On|50" gives ObjectId "A" and the attributes "1" = "On" and "2" = "50",
            // both stored as strings.
            _attributes.Add(i.ToString(), parameters[i]);
        }
    }
    protected Dispatchable(string objectId, Dictionary<string, object> attributes)
    {
        _objectId = objectId;
        // The given dictionary is stored as it is, so later changes the caller makes to it show up
        // in this object.
        _attributes = attributes;
    }

    public void AddAttribute(string name, object value)
    {
        // Dictionary.Add throws if the name already exists.
        _attributes.Add(name, value);
    }

    public T GetAttribute<T>(string name)
    {
        if (_attributes.ContainsKey(name))
        {
            // A value of a different type throws InvalidCastException. For example, the positional
            // attributes are strings, so asking for them as int fails here.
            return (T)_attributes[name];
        }

        TraceLog.Error($"Unknown Object Attribute '{name}' requested");

        // A missing name is logged and gives the type's default value, which for a value type
        // cannot be told apart from a real zero.
        return default(T);
    }

    /// <summary>
    /// Get detailed attribute from action
    /// </summary>
    public bool TryGetAttribute<T>(string name, out T value)
    {
        value = default(T);

        if (_attributes.ContainsKey(name))
        {
            try
            {
                // The unboxing cast converts nothing, so a boxed int requested as double fails and
                // the method returns false.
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

    public bool TryGetAttribute(string name, out string value) => TryGetAttribute<string>(name, out value);

    public bool ContainsAttribute(string name) => _attributes.ContainsKey(name);
}
