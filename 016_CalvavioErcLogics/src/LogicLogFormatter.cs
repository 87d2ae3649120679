/*
 * Builds one-line readable text for commands, output pulses and output values in the form
 * operation, arrow, target and then an optional attribute list. Operation names come from a fixed
 * table or from splitting the enum name at capitals; attribute keys are split the same way and
 * lowercased, and values are formatted by type with invariant culture. Output and Pulse pass the
 * device or channel through OutputTarget before formatting.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Drawing = System.Drawing;

namespace Calvavio.ErcLogics;

/// <summary>Formats structured command values for the separate message view without changing the logfile.</summary>
internal static class LogicLogFormatter
{
    private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

    internal static string Command(CommandDefinition command) =>
        Command(command.ObjectId, command.CommandType, command.Attributes);

    internal static string Command(string objectId, CommandType type, IReadOnlyDictionary<string, object> attributes)
    {
        // Types outside the table are split into words, so OutputValue becomes "Output Value".
        string operation = type switch
        {
            CommandType.Start => "Start operation",
            CommandType.Cancel => "Cancel operation",
            CommandType.Lock => "Lock",
            CommandType.Unlock => "Unlock",
            CommandType.On => "Switch on",
            CommandType.Off => "Switch off",
            CommandType.PulseTrain => "Pulse train",
            _ => Words(type.ToString())
        };

        // Example: Lock on "Door1" with no attributes gives "Lock → Door1".
        return operation + " → " + objectId + Attributes(attributes);
    }

    internal static string Attributes(IReadOnlyDictionary<string, object> attributes)
    {
        string values = string.Join(", ", attributes.Select(pair =>
            Words(pair.Key).ToLowerInvariant() + " " + Value(pair.Key, pair.Value)));
        // An empty dictionary yields "", so no colon follows the target.
        return values.Length == 0 ? "" : ": " + values;
    }

    internal static string Pulse(string output, string device, DtoOutputPulse pulse, string? channelPath = null)
    {
        string target = OutputTarget(output, device, channelPath);
        // A single pulse shows its high duration and a level of low when PulseValue is 0,
        // otherwise high; a repeating pulse shows its on and off durations.
        if (!pulse.Repeating)
            return $"Pulse → {target}: {Duration(pulse.HighDuration)}, {(pulse.PulseValue == 0 ? "low" : "high")}";
        return $"Pulse train → {target}: on {Duration(pulse.HighDuration)}, off {Duration(pulse.LowDuration)}";
    }

    internal static string OutputTarget(string output, string device, string? channelPath = null)
    {
        // The channel path takes precedence over the device; if both are blank, only the output
        // name is shown.
        string target = string.IsNullOrWhiteSpace(channelPath) ? device : channelPath;
        return string.IsNullOrWhiteSpace(target) ? output : output + " (device " + target + ")";
    }

    internal static string Output(string output, string device, CommandType type, int value, string? channelPath = null)
        => Command(OutputTarget(output, device, channelPath), type,
            type == CommandType.OutputValue ? new Dictionary<string, object> { ["Value"] = value } : new Dictionary<string, object>());

    /// <summary>
    /// Example: 250 ms gives "250 ms" and 1500 ms gives "1.5 s"; negative values are compared by
    /// size.
    /// </summary>
    internal static string Duration(TimeSpan time) => Math.Abs(time.TotalMilliseconds) < 1000
        ? time.TotalMilliseconds.ToString("0.###", Culture) + " ms"
        : time.TotalSeconds.ToString("0.###", Culture) + " s";

    internal static string Value(string key, object value) => value switch
    {
        TimeSpan time => Duration(time),
        Drawing.Color color => color is { A: 255, R: var r, G: var g, B: var b }
            ? $"#{r:X2}{g:X2}{b:X2}"
            : $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}",
        double number when key is "Intensity" or "Proportion" => (number * 100).ToString("0.##", Culture) + "%",
        double number => number.ToString("0.######", Culture),
        float number => number.ToString("0.######", Culture),
        bool flag => flag ? "true" : "false",
        IFormattable formattable => formattable.ToString(null, Culture),
        null => "(unknown)",
        _ => value.ToString()!
    };

    /// <summary>
    /// Inserts a space before a capital that follows a lowercase letter or digit: "PulseTrain"
    /// becomes "Pulse Train", while runs of capitals stay joined.
    /// </summary>
    internal static string Words(string identifier) => Regex.Replace(identifier, "(?<=[a-z0-9])([A-Z])", " $1");
}
