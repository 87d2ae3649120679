/*
 * Lists dated JSONL log files under a root that holds a Production folder and a Test folder, with
 * one subfolder level below each, and reads any file one page at a time. Listing caches metadata
 * per full path and reuses it while the file's length and last write time are unchanged; otherwise
 * it reads only the first and last 128 KiB to find the first and last complete messages. Paging
 * works against a snapshot length: the caller passes back NextOffset and SnapshotLength from the
 * previous page, so later pages stop at the same end even while the file grows. Every path must
 * stay under the root, and any path segment that is a reparse point is rejected.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using Calvavio.ErcBasics.Dtos;

namespace Calvavio.ErcLogics;

/// <summary>Reads bounded pages and a useful metadata window from bounded JSONL files.</summary>
public sealed class LogicLogFileStore
{
    /// <summary>
    /// Caps both parsed messages and consumed lines, so a page made mostly of bad lines still ends
    /// after 5000 lines.
    /// </summary>
    public const int PageSize = 5000;

    /// <summary>
    /// Lines longer than this (1 &lt;&lt; 20 = 1,048,576 bytes) are never buffered whole; they are
    /// dropped and counted as skipped.
    /// </summary>
    private const int MaximumLineBytes = 1 << 20;
    /// <summary>
    /// A page ends at the first line end after this many bytes since its offset, so a page can run
    /// past 8 MiB by up to one line.
    /// </summary>
    private const int MaximumPageBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Size of the head window and the tail window read for metadata.
    /// </summary>
    private const int MetadataBytes = 128 * 1024;
    /// <summary>
    /// Web defaults match property names without regard to case, and the converter accepts enum
    /// values written as strings.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _root;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Entries hold the length and last write time that were checked when the entry was stored; any
    /// mismatch causes a reread.
    /// </summary>
    private readonly ConcurrentDictionary<string, (long Length, DateTime ModifiedUtc, DtoLogicLogFile Metadata)> _metadata;

    public LogicLogFileStore(string root, TimeProvider? clock = null)
    {
        // The root is stored without a trailing separator because CheckPath appends one for its
        // prefix test and compares the root for equality.
        _root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        _clock = clock ?? TimeProvider.System;
        _metadata = new ConcurrentDictionary<string, (long, DateTime, DtoLogicLogFile)>();
    }

    public async Task<DtoLogicLogFile[]> ListAsync(bool production, int? days, CancellationToken cancellationToken = default)
    {
        // Only null (all files), 7 or 30 are accepted.
        if (days is not (null or 7 or 30))
            throw new ArgumentException("Choose 7 days, 30 days or all files.");

        string mode = production ? "Production" : "Test";
        string directory = Path.Combine(_root, mode);
        if (!Directory.Exists(directory))
            return Array.Empty<DtoLogicLogFile>();

        CheckPath(directory);
        var files = new List<DtoLogicLogFile>();
        // Example: with days = 7, a file whose latest known timestamp is more than seven days
        // before now is left out.
        DateTimeOffset cutoff = days is null ? DateTimeOffset.MinValue : _clock.GetUtcNow().AddDays(-days.Value);

        foreach (string protocolDirectory in Directory.EnumerateDirectories(directory))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Linked folders are skipped quietly, so one link does not fail the whole listing.
            if ((File.GetAttributes(protocolDirectory) & FileAttributes.ReparsePoint) != 0)
                continue;

            foreach (string path in Directory.EnumerateFiles(protocolDirectory, "*.jsonl"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Only names of the form yyyy-MM-dd.jsonl that are not links are listed.
                if (!IsFileName(Path.GetFileName(path)) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                    continue;

                try
                {
                    var info = new FileInfo(path);
                    DtoLogicLogFile file;
                    if (_metadata.TryGetValue(path, out var cached)
                        && cached.Length == info.Length
                        && cached.ModifiedUtc == info.LastWriteTimeUtc)
                    {
                        file = cached.Metadata;
                    }
                    else
                    {
                        // The values read from info are stored, not the stream length, so a file
                        // that grows during the read fails the next comparison and is read again.
                        long length = info.Length;
                        DateTime modifiedUtc = info.LastWriteTimeUtc;
                        file = await ReadMetadataAsync(path, mode, cancellationToken).ConfigureAwait(false);
                        _metadata[path] = (length, modifiedUtc, file);
                    }

                    // Filtering uses the later of the first and last timestamps and falls back to
                    // the write time when no last message was found.
                    DateTimeOffset last = file.LastTimestamp
                        ?? new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero);
                    if (file.FirstTimestamp is { } first && first > last)
                        last = file.FirstTimestamp.Value;
                    if (last >= cutoff)
                        files.Add(file);
                }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }
            }
        }

        // Newest first; a null LastTimestamp sorts below every value and so lands last, and
        // yyyy-MM-dd FileDate strings sort chronologically.
        return files
            .OrderByDescending(file => file.LastTimestamp)
            .ThenByDescending(file => file.FileDate)
            .ThenBy(file => file.RoomName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public async Task<DtoLogicLogPage> ReadPageAsync(bool production, string id, long offset = 0,
        long? snapshotLength = default, CancellationToken cancellationToken = default)
    {
        string path = Resolve(production, id);
        await using FileStream stream = Open(path);

        // The first page snapshots the current length; a file that has shrunk below a passed
        // snapshot is rejected.
        long end = snapshotLength ?? stream.Length;
        if (end < 0 || end > stream.Length || offset < 0 || offset > end)
            throw new ArgumentException("The logfile has changed or the page position is invalid. Close and reopen the log.");

        // A nonzero offset must begin a line, so the byte before it must be '\n'; when offset
        // equals end nothing is read, and the check is skipped.
        if (offset > 0)
        {
            stream.Position = offset - 1;
            if (offset != end && stream.ReadByte() != '\n')
                throw new ArgumentException("Invalid logfile page position.");
        }
        // Restores the start, because ReadByte advanced the position.
        stream.Position = offset;

        var page = new DtoLogicLogPage { Offset = offset, SnapshotLength = end };
        var messages = new List<DtoLogicLogMessage>();
        byte[] buffer = new byte[64 * 1024];

        // Collects one line's bytes across 64 KiB buffer boundaries.
        using var line = new MemoryStream();
        long position = offset;
        bool oversize = false;
        int lines = 0;

        while (position < end)
        {
            // Each read is limited to end - position, so bytes appended after the snapshot are
            // never consumed; a zero read before end means the file shrank.
            int read = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, end - position)), cancellationToken).ConfigureAwait(false);
            if (read == 0)
                throw new IOException("The logfile changed while it was being read. Reopen the log.");

            for (int index = 0; index < read; index++)
            {
                position++;
                bool terminator = buffer[index] == '\n';

                if (terminator)
                {
                    lines++;
                    // Oversized lines, invalid JSON (including blank lines) and records without a
                    // Message all become null and count as skipped.
                    DtoLogicLogMessage? message = oversize
                        ? null
                        : Parse(line.GetBuffer().AsSpan(0, (int)line.Length));
                    if (message is not null)
                        messages.Add(message);
                    else
                        page.SkippedLines++;

                    line.SetLength(0);
                    oversize = false;

                    // A page is cut only right after a newline, so NextOffset begins a line and
                    // passes the check above on the next call.
                    if (messages.Count >= PageSize || lines >= PageSize || position - offset >= MaximumPageBytes)
                    {
                        page.Messages = messages.ToArray();
                        page.NextOffset = position;
                        return page;
                    }
                }
                else if (!oversize)
                {
                    // When a line reaches the limit, its buffered bytes are discarded and the rest
                    // of it is ignored until its newline.
                    if (line.Length >= MaximumLineBytes)
                    {
                        oversize = true;
                        line.SetLength(0);
                    }
                    else
                    {
                        line.WriteByte(buffer[index]);
                    }
                }
            }
        }

        // Bytes after the last newline before end are not parsed; this flag reports them, and
        // NextOffset equals end here.
        page.IncompleteTail = line.Length > 0 || oversize;
        page.Messages = messages.ToArray();
        page.NextOffset = position;
        return page;
    }

    /// <summary>
    /// Files no longer than 128 KiB are read once, and the tail reuses the head buffer.
    /// </summary>
    private async Task<DtoLogicLogFile> ReadMetadataAsync(string path, string mode, CancellationToken token)
    {
        await using FileStream stream = Open(path);
        long length = stream.Length;

        byte[] head = await Read(0).ConfigureAwait(false);
        long tailStart = Math.Max(0, length - MetadataBytes);
        byte[] tail = tailStart == 0 ? head : await Read(tailStart).ConfigureAwait(false);

        DtoLogicLogMessage? first = CompleteMessages(head, false).FirstOrDefault();
        // Example: for 300,000 bytes, tailStart = 300,000 - 131,072 = 168,928, which usually falls
        // inside a line, so that first fragment is discarded.
        DtoLogicLogMessage? last = CompleteMessages(tail, tailStart > 0).LastOrDefault();

        async Task<byte[]> Read(long start)
        {
            stream.Position = start;
            // The cast cannot overflow because the size never exceeds MetadataBytes.
            byte[] bytes = new byte[(int)Math.Min(MetadataBytes, length - start)];
            int offset = 0;
            while (offset < bytes.Length)
            {
                int read = await stream.ReadAsync(bytes.AsMemory(offset), token).ConfigureAwait(false);
                // A short read from a shrinking file stops early, and the result is trimmed to the
                // bytes actually read.
                if (read == 0)
                    break;
                offset += read;
            }
            return bytes.AsSpan(0, offset).ToArray();
        }

        return new DtoLogicLogFile
        {
            Id = Path.GetFileName(Path.GetDirectoryName(path)) + "/" + Path.GetFileName(path),
            Configuration = mode,
            RoomName = first?.RoomName ?? Path.GetFileName(Path.GetDirectoryName(path)),
            FileDate = Path.GetFileNameWithoutExtension(path),
            Length = length,
            FirstTimestamp = Timestamp(first),
            LastTimestamp = Timestamp(last)
        };
    }

    /// <summary>
    /// Prefers the local timestamp; a UTC value is marked as UTC, so the result has offset zero.
    /// </summary>
    private static DateTimeOffset? Timestamp(DtoLogicLogMessage? message)
        => message?.TimestampLocal ?? (message?.TimestampUtc is { } value ? new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc)) : null);

    private static DtoLogicLogMessage? Parse(ReadOnlySpan<byte> bytes)
    {
        try
        {
            DtoLogicLogMessage? message = JsonSerializer.Deserialize<DtoLogicLogMessage>(bytes, Json);
            // Records without a Message are treated as unreadable.
            return message?.Message is null ? null : message;
        }
        catch (JsonException) { return null; }
    }

    private static IEnumerable<DtoLogicLogMessage> CompleteMessages(byte[] bytes, bool discardFirst)
    {
        // A multibyte character cut at a window edge can only affect the fragments that are
        // discarded.
        string text = System.Text.Encoding.UTF8.GetString(bytes);
        string[] lines = text.Split('\n');
        // The last split piece is never parsed, since it is either empty or a line cut by the
        // window end; a message counts only when a newline follows it.
        for (int index = discardFirst ? 1 : 0; index < lines.Length - 1; index++)
        {
            DtoLogicLogMessage? message = Parse(System.Text.Encoding.UTF8.GetBytes(lines[index]));
            if (message is not null)
                yield return message;
        }
    }

    private string Resolve(bool production, string? id)
    {
        string[]? parts = id?.Split('/');
        // The folder part may not be blank, "." or "..", or contain invalid or backslash
        // characters, and the file part must be a dated .jsonl name.
        if (parts is not { Length: 2 } || string.IsNullOrWhiteSpace(parts[0]) || parts[0] is "." or ".."
            || parts[0].IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || parts[0].Contains('\\')
            || !IsFileName(parts[1]))
        {
            throw new ArgumentException("Invalid logfile identifier.");
        }

        // The path is made absolute before CheckPath so the prefix test sees the final path.
        string path = Path.GetFullPath(Path.Combine(_root, production ? "Production" : "Test", parts[0], parts[1]));
        CheckPath(path);
        return path;
    }

    /// <summary>
    /// name[..^6] removes ".jsonl", and the rest must parse exactly as yyyy-MM-dd.
    /// </summary>
    private static bool IsFileName(string name) => name.EndsWith(".jsonl", StringComparison.Ordinal)
        && DateOnly.TryParseExact(name[..^6], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            default, out _);

    private void CheckPath(string path)
    {
        // The separator is required after the root, so a sibling folder whose name starts with the
        // root's name, or the root itself, fails; the comparison ignores case.
        if (!path.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Invalid logfile path.");

        // Walks upward from the path and checks each existing segment for a reparse point,
        // including the root itself before stopping there.
        for (string? current = path; current is not null; current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current))
                && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                throw new ArgumentException("Linked logfile paths are not supported.");
            }
            if (string.Equals(current, _root, StringComparison.OrdinalIgnoreCase))
                break;
        }
    }

    /// <summary>
    /// FileShare.ReadWrite lets readers open files that another process is still writing to.
    /// </summary>
    private static FileStream Open(string path) => new(path, FileMode.Open, FileAccess.Read,
        FileShare.ReadWrite, 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
}
