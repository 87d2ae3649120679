/*
 * Keeps the chosen playback profile in memory and in a JSON file that holds the enum name as a
 * string. The constructor loads it and falls back to Stable when the file is missing, unreadable,
 * malformed or names an undefined value. Save writes a temporary file, moves it over the target
 * and updates memory under a lock. A null path keeps the profile in memory only.
 */
#nullable disable
using Calvavio.ErcAudioBox.AudioCore;
using System.Text.Json;

namespace Calvavio.ErcAudioBox.Services;

public sealed class PlaybackSettings
{
    private readonly string _path;
    private readonly object _gate = new();
    private PlaybackProfile _profile = PlaybackProfile.Stable;
    public PlaybackProfile Profile { get { lock (_gate) return _profile; } }

    public PlaybackSettings(string path = null)
    {
        _path = path;
        try
        {
            // Enum.TryParse also accepts numeric strings such as "7", so IsDefined rejects any
            // number that matches no named member.
            if (path is not null && File.Exists(path) &&
                Enum.TryParse<PlaybackProfile>(
                    JsonSerializer.Deserialize<string>(File.ReadAllText(path)), out var p) &&
                Enum.IsDefined(p))
                _profile = p;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
    }

    public static PlaybackSettings Local() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Calvavio", "AudioBox", "playback-profile.json"));

    public void Save(PlaybackProfile profile)
    {
        // An undefined value throws before any file is touched.
        if (!Enum.IsDefined(profile)) throw new ArgumentOutOfRangeException(nameof(profile));
        lock (_gate)
        {
            if (_path is not null)
            {
                var target = Path.GetFullPath(_path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // The random suffix keeps temporary files from separate saves from colliding.
                var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllText(temporary, JsonSerializer.Serialize(profile.ToString()));
                    // The move replaces the target in one step, so readers never see a
                    // half-written file; finally removes the temporary file if the write or the
                    // move failed.
                    File.Move(temporary, target, overwrite: true);
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
            // Memory changes only after the file is written, so a failed write leaves Profile at
            // its old value.
            _profile = profile;
        }
    }
}
