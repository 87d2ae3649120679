/*
 * Builds and parses the MQTT topics and JSON payloads exchanged with ERC channels. Command topics
 * have the form erc/channel/cmd/{type}/{objectId}/{function}, and GetTypeName supplies the type
 * segment. Incoming state messages are checked by TryParseStateTopic, unwrapped by
 * TryParseStatePayload and then mapped to channel values by TryConvertStateValue. For smart-object
 * commands, the first letter of the function name and of each attribute key is lower-cased, and
 * attribute values are converted to numbers or booleans according to their key. The class holds no
 * state, so its members can be called in any order.
 */
using Calvavio.CommandInterface.Dtos;
using Calvavio.ErcBasics.Types;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace Calvavio.ErcControl.Mqtt;

internal static class MqttChannelProtocol
{
    /// <summary>
    /// Matches every topic below erc/channel/state at any depth. TryParseStateTopic then accepts
    /// only topics with exactly five segments.
    /// </summary>
    internal const string StateSubscription = "erc/channel/state/#";
    internal const string RequestStateTopic = "erc/channel/cmd/system/system/requestState";

    internal static string CreateCommandTopic(DeviceChannel channel, string function)
    {
        ArgumentNullException.ThrowIfNull(channel);

        // A channel without an object id cannot be addressed, so it is rejected instead of
        // producing a topic with an empty segment.
        if (string.IsNullOrWhiteSpace(channel.ObjectId))
            throw new ArgumentException("The channel is not assigned to an ERC object.", nameof(channel));

        return $"erc/channel/cmd/{GetTypeName(channel)}/{channel.ObjectId}/{function}";
    }

    internal static string CreateSmartObjectCommandTopic(DeviceChannel channel, string function)
    {
        // For example, the function "PlayMedia" becomes "playMedia" in the topic.
        return CreateCommandTopic(channel, LowerFirst(function));
    }

    internal static bool TryParseStateTopic(string topic, out string type, out string objectId)
    {
        type = null;
        objectId = null;

        // A null topic gives null parts and returns false. "erc/channel/state/output/42" yields
        // type "output" and objectId "42", while "erc/channel/state/output" or a trailing slash
        // fails the five-segment check. The fixed prefix is compared ignoring case; type and id
        // are returned as written.
        var parts = topic?.Split('/');
        if (parts == null || parts.Length != 5
            || !parts[0].Equals("erc", StringComparison.OrdinalIgnoreCase)
            || !parts[1].Equals("channel", StringComparison.OrdinalIgnoreCase)
            || !parts[2].Equals("state", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(parts[3])
            || string.IsNullOrWhiteSpace(parts[4]))
        {
            return false;
        }

        type = parts[3];
        objectId = parts[4];
        return true;
    }

    internal static bool TryParseStatePayload(string payload, out JsonElement value)
    {
        value = default;
        if (string.IsNullOrWhiteSpace(payload))
            return false;

        try
        {
            // The document is disposed when the block ends, so the "value" element is cloned to
            // stay usable afterwards. A non-object root, a missing "value" property or malformed
            // JSON yields false. A JSON null value still returns true, with ValueKind Null.
            using var document = JsonDocument.Parse(payload);
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty("value", out var content)
                   && (value = content.Clone()).ValueKind != JsonValueKind.Undefined;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    internal static bool TryConvertStateValue(DeviceChannel channel, JsonElement value, out object converted)
    {
        converted = null;
        // The conversion depends on the channel's resource type, and any type not listed returns
        // false.
        switch (channel.ResourceType)
        {
            case ResourceType.AudioInput:
            case ResourceType.Input:
            case ResourceType.Output:
                // Booleans become 1 or 0. Whole numbers that fit an int pass through, while 1.5
                // fails TryGetInt32 and the method returns false.
                if (value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    converted = value.GetBoolean() ? 1 : 0;
                    return true;
                }
                if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var raw))
                {
                    converted = raw;
                    return true;
                }
                return false;
            case ResourceType.AudioOutput:
                if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var channelIndex))
                {
                    converted = channelIndex;
                    return true;
                }
                return false;
            case ResourceType.Volume:
                if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var volume))
                {
                    // The value is clamped to 0..100 and then scaled to 0..1: 150 gives 1.0, 42
                    // gives 0.42 and -5 gives 0.
                    converted = Math.Clamp(volume, 0, 100) / 100;
                    return true;
                }
                return false;
            case ResourceType.Stream:
            case ResourceType.SmartObject:
                // Strings are used as they are. Any other JSON kind is kept as its raw text, so
                // the number 5 becomes "5".
                converted = value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : value.ToString();
                return true;
            default:
                return false;
        }
    }

    internal static Dictionary<string, object> CreateSmartObjectPayload(DtoCommand command)
    {
        var payload = new Dictionary<string, object>(StringComparer.Ordinal);
        // Null attributes give an empty payload. If two keys differ only in the case of their
        // first letter, they map to the same lowered key, and the later one overwrites the
        // earlier.
        foreach (var attribute in command.Attributes ?? new Dictionary<string, string>())
            payload[LowerFirst(attribute.Key)] = ConvertAttribute(attribute.Key, attribute.Value);
        return payload;
    }

    internal static string GetTypeName(DeviceChannel channel)
    {
        // Smart objects use their external object type name, with HintViewer sent as
        // "hintpresenter". Other channels use their resource type name. Both are lower-cased
        // invariantly, so AudioOutput becomes "audiooutput".
        return channel.ResourceType == ResourceType.SmartObject
            ? channel.ExternalObjectType == SmartObjectType.HintViewer ? "hintpresenter" : channel.ExternalObjectType.ToString().ToLowerInvariant()
            : channel.ResourceType.ToString().ToLowerInvariant();
    }

    private static object ConvertAttribute(string key, string value)
    {
        // Keys are matched case-sensitively. Level-like values are scaled from a fraction to a
        // percentage, so "0.5" becomes 50, which is the reverse of the division by 100 in
        // TryConvertStateValue. In every branch, a value that fails to parse is kept as the
        // original string.
        if (key is "Volume" or "Level" or "Intensity")
        {
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                ? number * 100
                : value;
        }
        if (key == "Position")
        {
            // For example, "2500" becomes 2.5.
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var position)
                ? position / 1000
                : value;
        }
        if (key is "Duration" or "Duration2")
        {
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                ? number
                : value;
        }
        if (key is "Value" or "RepeatCount")
        {
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
                ? number
                : value;
        }
        if (key == "Loop")
            return bool.TryParse(value, out var loop) ? loop : value;
        // Keys not listed above pass through as strings, and a null value becomes an empty string.
        return value ?? string.Empty;
    }

    private static string LowerFirst(string value)
    {
        // Only the first character changes. Null, empty and already-lower values are returned
        // unchanged.
        return string.IsNullOrEmpty(value) || char.IsLower(value[0])
            ? value
            : char.ToLowerInvariant(value[0]) + value[1..];
    }
}
