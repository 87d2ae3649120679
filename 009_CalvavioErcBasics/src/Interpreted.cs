using System;
using System.Text.Json;

namespace Calvavio.ErcBasics;

/// <summary>
/// The Interpreted value may take on many forms, but it is typically a decoded protocol value.
/// E.g. DMX reports a Value between 0-255. How that value is interpreted is up to the context.
/// For example, it may represent a intensity level that has been Interpreted for lighting control.
/// </summary>
public class Interpreted: IEquatable<Interpreted>

{
    /// <summary>
    /// Gets or sets the raw value as received from the device.
    /// </summary>
    public int RawValue { get; set; }

    /// <summary>
    /// Gets or sets the processed integer value, often used for displaying in UIs or triggering user actions.
    /// </summary>
    public int Value { get; set; }
    
    /// <summary>
    /// Returns a string representation of the current <see cref="Interpreted"/> object.
    /// </summary>
    /// <returns>A human-readable string showing the raw and processed values.</returns>
    public override string ToString()
    {
        // Both fields are printed so log lines show the raw device reading alongside its
        // interpreted form, e.g. "Interpreted [RawValue=255, Value=100]".
        return $"Interpreted [RawValue={RawValue}, Value={Value}]";
    }

    /// <summary>
    /// Serializes the current instance to a JSON string.
    /// </summary>
    /// <returns>A JSON representation of the <see cref="Interpreted"/> object.</returns>
    public string ToJson()
    {
        // Serializes with default options, so the JSON carries the property names RawValue and
        // Value as written; Parse and TryParse read the same shape back.
        return JsonSerializer.Serialize(this);
    }    

    /// <summary>
    /// Deserializes a JSON string into an <see cref="Interpreted"/> object.
    /// </summary>
    /// <param name="input">The JSON string to parse.</param>
    /// <returns>An <see cref="Interpreted"/> instance, or null if the JSON is the literal null.</returns>
    /// <exception cref="System.ArgumentException">Thrown when the input is null or whitespace.</exception>    
    public static Interpreted Parse(string input)
    {
        // Null, empty and whitespace-only input are rejected before deserialization; malformed
        // JSON still surfaces as a JsonException from the call below.
        if (string.IsNullOrWhiteSpace(input))
            throw new ArgumentException("Input cannot be null or whitespace.");

        // The JSON literal null deserializes to a null reference rather than an instance, so
        // callers must check the result.
        return JsonSerializer.Deserialize<Interpreted>(input);
    }

    /// <summary>
    /// Tries to deserialize the input JSON string into an <see cref="Interpreted"/> instance.
    /// </summary>
    /// <param name="input">The JSON string to parse.</param>
    /// <param name="interpreted">The output <see cref="Interpreted"/> object, or null on failure.</param>
    /// <returns>True if parsing succeeded; otherwise, false.</returns>    
    public static bool TryParse(string input, out Interpreted interpreted)
    {
        // The out value is cleared first so every false return leaves it null.
        interpreted = null;

        if (string.IsNullOrWhiteSpace(input))
            return false;

        try
        {
            // The JSON literal null also succeeds here, so true can come with a null result.
            interpreted = JsonSerializer.Deserialize<Interpreted>(input);
            return true;
        }
        catch (JsonException)
        {
            // Only JsonException is caught; any other exception still propagates to the caller.
            return false;
        }        
    }

    /// <summary>
    /// Determines whether the specified object is equal to the current object.
    /// </summary>
    /// <param name="obj">The object to compare.</param>
    /// <returns><c>true</c> if the specified object is equal to the current object; otherwise, <c>false</c>.</returns>    
    public override bool Equals(object obj)
    {
        return Equals(obj as Interpreted);
    }

    /// <summary>
    /// Determines whether the specified <see cref="Interpreted"/> object is equal to the current object.
    /// </summary>
    /// <param name="other">The other <see cref="Interpreted"/> object to compare.</param>
    /// <returns><c>true</c> if the specified object is equal to the current object; otherwise, <c>false</c>.</returns>    
    public bool Equals(Interpreted other)
    {
        if (other == null)
            return false;

        if (ReferenceEquals(this, other))
            return true;

        // Equality depends on both values, so two readings with the same Value but different
        // RawValue are not equal; GetHashCode combines the same two fields to stay consistent.
        return RawValue == other.RawValue &&
               Value == other.Value;
    }

    /// <summary>
    /// Serves as a hash function for the <see cref="Interpreted"/> type.
    /// </summary>
    /// <returns>A hash code for the current object.</returns>    
    public override int GetHashCode()
    {
        return HashCode.Combine(RawValue, Value);
    }
}
