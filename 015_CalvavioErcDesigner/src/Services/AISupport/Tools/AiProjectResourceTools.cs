/*
 * Answers AI assistant queries about project resources as compact JSON: the names of RFID tags,
 * and media file listings by type. Media listings are built per directory from the text part that
 * GameLanguageHelper.SplitLanguageAndText returns for each file name, so files sharing that text
 * collapse into one entry. Audio and video entries carry a duration in seconds. Durations are
 * cached process-wide by full path under a lock and reused only while the file's last write time
 * and length are unchanged.
 */
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.Logging;
using System.IO;
using System.Text.Json;

namespace Calvavio.ErcDesigner.Services.AISupport.Tools;

internal static class AiProjectResourceTools
{
    /// <summary>
    /// Held only around cache reads and writes, not around the slow duration read, so two callers
    /// may both measure the same file and the later store wins.
    /// </summary>
    private static readonly object DurationCacheLock = new();

    /// <summary>
    /// Keys are full file paths compared ignoring case; entries are never removed.
    /// </summary>
    private static readonly Dictionary<string, CachedDuration> DurationCache =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false
    };

    public static string GetRfidTags()
    {
        // Blank names are dropped and names differing only in case collapse to one before a
        // culture-aware, case-insensitive sort.
        var tags = RoomDirector.Instance.RfidViewModel.RfidTokenList
            .Select(tag => tag.Name)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

        return JsonSerializer.Serialize(tags, JsonOptions);
    }

    public static string GetMediaFiles(string? mediaType)
    {
        var normalizedType = Normalize(mediaType);

        // Null, blank or any spacing and casing of "all" lists every type, e.g. " a ll "
        // normalizes to "ALL".
        if (normalizedType.Length == 0 || normalizedType is "ALL")
        {
            var allResults = CreateMediaFileResults(MediaManager.Instance.AudioDirectory, "Audio")
                .Concat(CreateMediaFileResults(MediaManager.Instance.VideoDirectory, "Video"))
                .Concat(CreateMediaFileResults(MediaManager.Instance.ImageDirectory, "Image"))
                .Concat(CreateMediaFileResults(MediaManager.Instance.LightEffectDirectory, "Pattern"))
                .OrderBy(file => file.Type, StringComparer.Ordinal)
                .ThenBy(file => file.FileName, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();

            return JsonSerializer.Serialize(allResults, JsonOptions);
        }

        // "Pattern" and "LightEffect" both map to the light effect directory, e.g. "light effect"
        // becomes "LIGHTEFFECT".
        IEnumerable<MediaFileResult>? results = normalizedType switch
        {
            "AUDIO" => CreateMediaFileResults(MediaManager.Instance.AudioDirectory, "Audio"),
            "VIDEO" => CreateMediaFileResults(MediaManager.Instance.VideoDirectory, "Video"),
            "IMAGE" => CreateMediaFileResults(MediaManager.Instance.ImageDirectory, "Image"),
            "PATTERN" or "LIGHTEFFECT" => CreateMediaFileResults(MediaManager.Instance.LightEffectDirectory, "Pattern"),
            _ => null
        };

        if (results is null)
        {
            // An unknown type yields an error object instead of throwing; "requested" echoes the
            // trimmed input, not the normalized one.
            return JsonSerializer.Serialize(new
            {
                error = "invalid_media_type",
                requested = mediaType?.Trim(),
                supported = new[] { "All", "Audio", "Video", "Image", "Pattern" },
                message = $"Media type '{mediaType?.Trim()}' does not exist."
            }, JsonOptions);
        }

        return JsonSerializer.Serialize(results.OrderBy(file => file.FileName, StringComparer.CurrentCultureIgnoreCase), JsonOptions);
    }

    private static IEnumerable<MediaFileResult> CreateMediaFileResults(DirectoryHandler directory, string mediaType)
    {
        // The query is deferred, so the directory is enumerated only when the caller serializes or
        // sorts it.
        return directory.Files
            .Where(fileName => !string.IsNullOrWhiteSpace(fileName))
            .Select(fileName => new
            {
                PhysicalFileName = fileName,
                DisplayFileName = GameLanguageHelper.SplitLanguageAndText(fileName).Item2
            })
            .Where(file => !string.IsNullOrWhiteSpace(file.DisplayFileName))
            .GroupBy(file => file.DisplayFileName, StringComparer.CurrentCultureIgnoreCase)
            .Select(group =>
            {
                // When several physical files share a display name, only the first is listed and
                // only its duration is measured.
                var file = group.First();
                return new MediaFileResult(file.DisplayFileName, mediaType,
                    GetDurationSecs(directory, file.PhysicalFileName, mediaType));
            });
    }

    private static double? GetDurationSecs(DirectoryHandler directory, string physicalFileName, string mediaType)
    {
        // Image and pattern entries, an empty directory path or a missing file all give a null
        // duration.
        if (!IsTimedMedia(mediaType) || string.IsNullOrWhiteSpace(directory.DirectoryPath))
            return null;

        var filePath = Path.Combine(directory.DirectoryPath, physicalFileName);
        if (!File.Exists(filePath))
            return null;

        try
        {
            var fileInfo = new FileInfo(filePath);
            var cacheKey = fileInfo.FullName;

            lock (DurationCacheLock)
            {
                // A replaced file with a new write time or size misses the cache and is measured
                // again.
                if (DurationCache.TryGetValue(cacheKey, out var cachedDuration)
                    && cachedDuration.LastWriteTimeUtc == fileInfo.LastWriteTimeUtc
                    && cachedDuration.Length == fileInfo.Length)
                {
                    return cachedDuration.DurationSecs;
                }
            }

            // MediaService receives the physical file name, not the combined path.
            var duration = mediaType.Equals("Audio", StringComparison.OrdinalIgnoreCase)
                ? MediaService.GetDuration(SmartObjectType.AudioPlayer, physicalFileName)
                : MediaService.GetDuration(SmartObjectType.VideoPlayer, physicalFileName);

            // A zero or negative duration becomes null; 83.45678 seconds becomes 83.457.
            var durationSecs = duration > TimeSpan.Zero
                ? Math.Round(duration.TotalSeconds, 3)
                : default(double?);

            lock (DurationCacheLock)
            {
                // Null results are cached too, so such a file is not measured again until it
                // changes.
                DurationCache[cacheKey] = new CachedDuration(fileInfo.LastWriteTimeUtc, fileInfo.Length, durationSecs);
            }

            return durationSecs;
        }
        catch (Exception ex)
        {
            // A throwing read stores nothing, so the next call retries the file.
            TraceLog.Error($"Exception while reading media duration for AI Assistant. File: {filePath}, Exception: {ex.Message}");
            return null;
        }
    }

    private static bool IsTimedMedia(string mediaType)
    {
        return mediaType.Equals("Audio", StringComparison.OrdinalIgnoreCase)
               || mediaType.Equals("Video", StringComparison.OrdinalIgnoreCase);
    }

    private static string Normalize(string? value)
    {
        // Strips every whitespace character, not only the ends, then upper-cases invariantly.
        return new string((value ?? string.Empty).Trim().Where(character => !char.IsWhiteSpace(character)).ToArray()).ToUpperInvariant();
    }

    /// <summary>
    /// No naming policy is set, so JSON keys keep these property names as written.
    /// </summary>
    private sealed record MediaFileResult(string FileName, string Type, double? DurationSecs);

    private sealed record CachedDuration(DateTime LastWriteTimeUtc, long Length, double? DurationSecs);
}
