/*
 * Names a sound file for a microphone start together with an open delay in milliseconds, which
 * starts at 1500.
 */
using System.Xml;
using System.Xml.Serialization;
using System.Text.Json.Serialization;

namespace Calvavio.ErcBasics.Config;

public sealed class CfgMicrophoneStartSound
{
    public const int DefaultDelayMilliseconds = 1500;
    public const int MinimumDelayMilliseconds = 100;
    public const int MaximumDelayMilliseconds = 60000;

    [XmlAttribute]
    public string AudioFile { get; set; }

    [XmlAttribute]
    public int OpenDelayMilliseconds { get; set; } = DefaultDelayMilliseconds;

    /// <summary>
    /// The setter does not clamp. Callers use this to pull a value into 100 to 60000 ms; for
    /// example, 50 becomes 100 and 90000 becomes 60000.
    /// </summary>
    public static int ClampDelay(int milliseconds)
    {
        return Math.Clamp(milliseconds, MinimumDelayMilliseconds, MaximumDelayMilliseconds);
    }
}
