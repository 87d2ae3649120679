/*
 * Queues each chat's JSON by path under one lock, and a background task started by Save writes the
 * queued entries. FlushAsync awaits that task and rethrows any recorded failure wrapped in an
 * IOException. Each write goes to a uniquely named temporary file that is then moved over the
 * target. ListAsync runs separately from the queue: it reuses a chat's ".summary" sidecar when the
 * recorded length and UTC write ticks still match the history file. Otherwise it parses the
 * history and rewrites the sidecar, then sorts all chats by UpdatedAt, newest first.
 */
using System.Text.Json;
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.Services.AISupport;

/// <summary>
/// Persists AI support chat histories off the UI thread. Multiple chats write independently;
/// repeated saves of one chat keep only the latest pending snapshot.
/// </summary>
internal sealed partial class AiChatHistoryStore
{
    private readonly object _gate = new();
    /// <summary>
    /// Keys ignore case, so "Chat.json" and "chat.json" share one pending entry.
    /// </summary>
    private readonly Dictionary<string, string> _pending = new(StringComparer.OrdinalIgnoreCase);
    private Task _worker = Task.CompletedTask;
    /// <summary>
    /// True while a worker is active, so Save starts a new task only when none is running.
    /// </summary>
    private bool _running;
    private Exception? _writeFailure;

    /// <summary>
    /// Queues a prepared immutable document for atomic background persistence.
    /// </summary>
    internal void Save(string path, string immutableJson)
    {
        lock (_gate)
        {
            // Overwriting replaces an older unwritten snapshot, so three saves before the worker
            // reaches this path produce a single write of the third.
            _pending[path] = immutableJson;
            if (_running) return;
            _running = true;
            _worker = Task.Run(WritePending);
        }
    }

    /// <summary>
    /// Completes all queued writes and propagates any persistence failure.
    /// </summary>
    internal async Task FlushAsync()
    {
        Task worker;
        // Only the worker current at this moment is awaited; a Save that starts a new worker later
        // is not covered by this flush.
        lock (_gate) worker = _worker;
        await worker;
        lock (_gate)
        {
            if (_writeFailure is not null)
                throw new IOException("AI chat history could not be saved.", _writeFailure);
        }
    }

    private void WritePending()
    {
        while (true)
        {
            KeyValuePair<string, string> entry;
            lock (_gate)
            {
                if (_pending.Count == 0)
                {
                    _running = false;
                    return;
                }
                entry = _pending.First();
                _pending.Remove(entry.Key);
            }
            try
            {
                WriteAtomically(entry.Key, entry.Value);
            }
            catch (Exception ex)
            {
                lock (_gate) _writeFailure = ex;
            }
        }
    }

    private static void WriteAtomically(string path, string json)
    {
        // The GUID suffix keeps concurrent writes to one path from sharing a temporary file, and
        // the file stays in the target's directory.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, json);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // After a successful Move the temporary file is gone, so this delete only acts when
            // writing or moving failed.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Length and Modified record the history file's state when the summary was built, and
    /// ListAsync compares them to detect staleness.
    /// </summary>
    private sealed record Summary(
        long Length,
        long Modified,
        string Title,
        DateTime CreatedAt,
        DateTime UpdatedAt);

    /// <summary>
    /// A missing or blank Title falls back to the file name, so "chat-7.json" becomes "chat-7".
    /// Missing, unparsable or default timestamps fall back to file system times. A non-string Title
    /// makes GetString throw, which ListAsync catches.
    /// </summary>
    private static Summary ReadSummary(string path, JsonElement document)
    {
        var info = new FileInfo(path);
        var title = document.TryGetProperty("Title", out var titleJson)
            ? titleJson.GetString()
            : null;
        var created = document.TryGetProperty("CreatedAt", out var createdJson)
                      && createdJson.TryGetDateTime(out var createdValue)
            ? createdValue
            : info.CreationTime;
        var updated = document.TryGetProperty("UpdatedAt", out var updatedJson)
                      && updatedJson.TryGetDateTime(out var updatedValue)
            ? updatedValue
            : info.LastWriteTime;
        return new Summary(
            info.Length,
            info.LastWriteTimeUtc.Ticks,
            string.IsNullOrWhiteSpace(title) ? Path.GetFileNameWithoutExtension(path) : title,
            created == default ? info.CreationTime : created,
            updated == default ? info.LastWriteTime : updated);
    }

    private static void WriteSummary(
        string path,
        JsonElement document)
    {
        // Sidecar failures are ignored because the caller already has the computed summary; the
        // sidecar is rebuilt on a later listing.
        try { WriteAtomically(path + ".summary", JsonSerializer.Serialize(ReadSummary(path, document))); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Lists readable AI support chats on a background thread. Title and timestamps are cached
    /// independently from history so the large history payload is not loaded just for the picker.
    /// </summary>
    internal static Task<AISupportChatSummaryModel[]> ListAsync(
        string directory,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A missing directory yields an empty list rather than an error.
            if (!Directory.Exists(directory)) return [];
            var chats = new List<AISupportChatSummaryModel>();
            foreach (var path in Directory.EnumerateFiles(directory, "*.json"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var info = new FileInfo(path);
                    Summary? cached = null;
                    if (File.Exists(path + ".summary"))
                    {
                        try
                        {
                            cached = JsonSerializer.Deserialize<Summary>(
                                File.ReadAllText(path + ".summary"));
                        }
                        catch (Exception ex) when (
                            ex is IOException or UnauthorizedAccessException or JsonException) { }
                    }
                    // If either the size or the write ticks differ, for example after a newer
                    // save, the cached summary is discarded and the history is reparsed.
                    if (cached is null || cached.Length != info.Length
                        || cached.Modified != info.LastWriteTimeUtc.Ticks)
                    {
                        using var document = JsonDocument.Parse(File.ReadAllText(path));
                        cached = ReadSummary(path, document.RootElement);
                        WriteSummary(path, document.RootElement);
                    }
                    chats.Add(new AISupportChatSummaryModel
                    {
                        FilePath = path,
                        Title = cached.Title,
                        CreatedAt = cached.CreatedAt,
                        UpdatedAt = cached.UpdatedAt
                    });
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                                  or JsonException or InvalidOperationException)
                {
                    // A chat being rotated or damaged does not block the remaining chats.
                }
            }
            // Chats come back newest first by UpdatedAt, which may be the file's write time when
            // the JSON has no UpdatedAt.
            return chats.OrderByDescending(chat => chat.UpdatedAt).ToArray();
        }, cancellationToken);
    }
}
