/*
 * Keeps the chosen playback profile in memory and stores it in a file as a JSON string. The
 * constructor loads a saved profile if it is a defined value; otherwise the profile stays Stable.
 * Save checks the value, writes the file and then updates memory, all under the lock that the
 * Profile getter also uses. A null path keeps the profile in memory only.
 */
using System.Text.Json;
using Calvavio.ErcAudioBox.AudioCore;

namespace Calvavio.ErcAudioBox.Services;

public sealed class PlaybackSettings
{
    private readonly string? _path;
    private readonly object _gate = new();
    private PlaybackProfile _profile = PlaybackProfile.Stable;

    public PlaybackSettings(string? path)
    {
        _path = path;
        try
        {
            if (path is not null && File.Exists(path))
            {
                string serialized = JsonSerializer.Deserialize<string>(File.ReadAllText(path)) ?? "";
                // Numeric text also parses, so IsDefined rejects something like "99" and leaves
                // Stable.
                if (Enum.TryParse<PlaybackProfile>(serialized, out PlaybackProfile saved) &&
                    Enum.IsDefined(saved))
                {
                    _profile = saved;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // A corrupt settings file must not prevent the service from starting.
        }
    }

    public PlaybackProfile Profile { get { lock (_gate) { return _profile; } } }

    public static PlaybackSettings Local() =>
        new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Calvavio", "AudioBox", "playback-profile.json"));

    public void Save(PlaybackProfile profile)
    {
        if (!Enum.IsDefined(profile)) throw new ArgumentOutOfRangeException(nameof(profile));
        lock (_gate)
        {
            if (_path is not null)
            {
                string target = Path.GetFullPath(_path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // The value is written to a uniquely named temporary file next to the target and
                // then moved over it, so a failed write leaves the old file in place. The finally
                // block deletes the temporary file only if the move did not happen.
                string temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllText(temporary, JsonSerializer.Serialize(profile.ToString()));
                    File.Move(temporary, target, true);
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }

            // Memory changes only after the file write succeeds; if the write throws, Profile
            // keeps its old value.
            _profile = profile;
        }
    }
}
