/*
 * Stamps each logic log message under one lock with elapsed time, session, sequence id and file
 * id, then offers the same entry to two bounded queues, each drained by its own background thread.
 * The file consumer hands every entry to the technical log callback and, when a directory is
 * configured, appends it as one JSON line to a file named after the entry's local date, pausing
 * five seconds after a write failure. The client consumer pushes each entry through the notify
 * callback, waiting at most five seconds per send. Both consumers count lost messages and emit one
 * warning summary when a write next succeeds. Dispose completes both queues, lets the consumers
 * drain them, then joins both threads.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Serilog;

namespace Calvavio.ErcLogics;

/// Keeps the two log sinks independent and their queues bounded.
/// `Dispose` closes both consumers on their own threads and waits until they exit.
internal sealed class LogicLogPipeline : IDisposable
{
    /// <summary>
    /// Enums are written by name rather than by numeric value in each JSONL line.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// The file date is captured at enqueue time, so the file consumer picks the file from the
    /// producer's date and never reads the clock for that choice.
    /// </summary>
    private sealed record Entry(DtoLogicLogMessage Message, DateOnly FileDate);

    /// <summary>
    /// Guards _date, _fileId, _session, _messageSequence and _stopped, and orders writes to the two
    /// queues so both see the same sequence.
    /// </summary>
    private readonly object _gate = new();
    private readonly Channel<Entry> _files, _clients;
    private readonly Thread _fileThread, _clientThread;
    private readonly TimeProvider _clock;
    private readonly string? _directory;
    private readonly string _roomName;
    private readonly string _configuration;
    private readonly Action<DtoLogicLogMessage>? _technicalLog;
    private readonly Func<DtoLogicLogMessage, Task>? _notify;
    private readonly DateTimeOffset _started;
    private readonly CancellationTokenSource _clientStop = new();
    private DateOnly _date;
    private string _fileId;
    private long _messageSequence;
    private string _session = Guid.NewGuid().ToString("N");
    private bool _stopped;
    /// <summary>
    /// Producers increment these when TryWrite fails and consumers swap them to zero with
    /// Interlocked.Exchange, which is why they live outside _gate.
    /// </summary>
    private long _fileDrops;
    private long _clientDrops;

    /// <summary>
    /// Matches only while the pipeline is running, writes to disk, has the same configuration and
    /// uses that id; for room "Lobby" the id is "Lobby/" plus the date as yyyy-MM-dd and ".jsonl".
    /// </summary>
    internal bool IsCurrentFile(bool production, string id)
    { lock (_gate) return !_stopped && _directory is not null && _configuration == (production ? "Production" : "Test") && id == _fileId; }

    /// <summary>
    /// The id holds only the folder-safe room name and the local date; root and configuration are
    /// not part of it, which is why IsCurrentFile checks the configuration separately.
    /// </summary>
    private void UpdateFileId() =>
        _fileId = $"{SafeFolder(_roomName)}/{_date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}.jsonl";
    internal LogicLogPipeline(string? root, string roomName, bool production,
        Action<DtoLogicLogMessage>? technicalLog,
        Func<DtoLogicLogMessage, Task>? notify,
        TimeProvider? clock = null, int capacity = 32768)
    {
        // The provider drives every timestamp, the file date and the retry and flush timing.
        _clock = clock ?? TimeProvider.System;
        // Blank or whitespace room names fall back to "UnknownRoom" for both the folder and the
        // RoomName field.
        _roomName = string.IsNullOrWhiteSpace(roomName) ? "UnknownRoom" : roomName;
        _configuration = production ? "Production" : "Test";
        // The path is root/Production or root/Test, then the room folder; with a null root the
        // file consumer only feeds the technical log.
        _directory = root is null ? null : Path.Combine(root, _configuration, SafeFolder(_roomName));
        _technicalLog = technicalLog;
        _notify = notify;
        _started = _clock.GetUtcNow();
        // The local date, not the UTC start time, determines the file.
        _date = DateOnly.FromDateTime(_clock.GetLocalNow().DateTime);
        // The file id must exist before the first Enqueue stamps it onto a message.
        UpdateFileId();
        // Separate queues of equal capacity, so a stalled client cannot hold back file writing and
        // the reverse.
        _files = CreateQueue(capacity);
        _clients = CreateQueue(capacity);
        // Background threads do not keep the process alive; Dispose joins them explicitly.
        _fileThread = new(ProcessFiles) { IsBackground = true, Name = "Logic log files" };
        _clientThread = new(ProcessClients) { IsBackground = true, Name = "Logic log Designer" };
        _fileThread.Start();
        _clientThread.Start();
    }

    /// <summary>
    /// With FullMode Wait, TryWrite returns false on a full queue instead of evicting an older
    /// entry, and Enqueue counts that as a drop for that sink only.
    /// </summary>
    private static Channel<Entry> CreateQueue(int capacity) => Channel.CreateBounded<Entry>(
        new BoundedChannelOptions(capacity) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });

    /// <summary>
    /// The device check uses the part before the first dot, uppercased: "con.txt" and "COM1" are
    /// rejected, while "COM10" (five characters) is accepted.
    /// </summary>
    private static string SafeFolder(string name)
    {
        // Reject Windows device aliases as well as separators, drive designators
        // and other platform path syntax. Valid room names remain ordinary folders.
        var device = name.Split('.')[0].ToUpperInvariant();
        var safe = name is not "." and not ".." &&
            !name.EndsWith('.') && !name.EndsWith(' ') &&
            name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
            !name.Contains('/') && !name.Contains('\\') && device is not "CON" and not "PRN" and not "AUX" and not "NUL" &&
            !(device.Length == 4 && (device.StartsWith("COM") || device.StartsWith("LPT")) && char.IsDigit(device[3]));
        // Rejected names become "_invalid_" plus 64 hex digits of SHA-256 over the UTF-8 bytes, so
        // one name always maps to the same folder.
        return safe ? name : "_invalid_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name)));
    }

    /// <summary>
    /// With reset, the file date moves to today's local date and a new session starts, but
    /// _messageSequence keeps counting, so ids run on from the previous session's number.
    /// </summary>
    internal void Enqueue(DtoLogicLogMessage message, bool reset = false)
    {
        lock (_gate)
        {
            // Messages arriving after Dispose are discarded without counting as drops.
            if (_stopped) return;
            var now = _clock.GetLocalNow();
            if (reset) { _date = DateOnly.FromDateTime(now.DateTime); _session = Guid.NewGuid().ToString("N"); UpdateFileId(); }
            // Time is measured from construction, not from the last reset.
            message.Time = now - _started;
            // One timestamp, observed once, so JSON and Designer never disagree.
            message.TimestampUtc = now.UtcDateTime;
            message.TimestampLocal = now;
            message.RoomName = _roomName; message.Configuration = _configuration;
            message.SessionId = _session;
            // Ids look like "<session>:1", "<session>:2", unique across the pipeline's lifetime
            // because the counter never restarts.
            message.MessageId = $"{_session}:{++_messageSequence}";
            message.LogFileId = _fileId;
            // _date changes only at construction and on reset, so a session running past midnight
            // keeps writing to its start day's file.
            var entry = new Entry(message, _date);
            // Both writes happen inside the lock, so each queue receives entries in MessageId
            // order.
            if (!_files.Writer.TryWrite(entry)) Interlocked.Increment(ref _fileDrops);
            if (!_clients.Writer.TryWrite(entry)) Interlocked.Increment(ref _clientDrops);
        }
    }

    /// <summary>
    /// The warning carries no MessageId or LogFileId; it borrows the timestamps of the entry that
    /// triggered it.
    /// </summary>
    private static DtoLogicLogMessage Warning(Entry entry, string message) => new()
    {
        // Keep the warning in the same session and timeline as the messages it
        // describes; regenerating all timestamp fields would corrupt correlation.
        TimestampUtc = entry.Message.TimestampUtc,
        TimestampLocal = entry.Message.TimestampLocal,
        Time = entry.Message.Time,
        RoomName = entry.Message.RoomName, Configuration = entry.Message.Configuration,
        SessionId = entry.Message.SessionId, LogLevel = LogicLogLevel.Warning, Subject = "Logging",
        Source = "Core", Message = message
    };

    /// <summary>
    /// Runs on the file thread until the queue is completed and empty; the writer, open date,
    /// cool-down deadline and skip count are local state of this loop.
    /// </summary>
    private void ProcessFiles()
    {
        StreamWriter? writer = null;
        DateOnly? fileDate = null;
        Entry? last = null;
        long compensatedSinceSuccess = 0;
        DateTimeOffset retryAfter = DateTimeOffset.MinValue, lastFlush = DateTimeOffset.MinValue;
        try
        {
            while (true)
            {
                // Drains every available entry before blocking, so bursts are written without
                // waiting between messages.
                while (_files.Reader.TryRead(out var entry))
                {
                    last = entry;
                    // The technical log sees every entry, even during cool-down or with no
                    // directory, and its exceptions do not stop file writing.
                    try { _technicalLog?.Invoke(entry.Message); } catch (Exception ex) { ReportFailure("technical logging", ex); }
                    if (_directory is null) continue;
                    // While the cool-down lasts, messages are counted but not written, and no
                    // reopen is attempted.
                    if (_clock.GetUtcNow() < retryAfter)
                    {
                        // Messages arriving during the cool-down are counted as skipped.
                        compensatedSinceSuccess++;
                        continue;
                    }
                    try
                    {
                        // Reopens on a new file date or after a failure cleared the writer.
                        if (fileDate != entry.FileDate || writer is null)
                        {
                            writer?.Dispose();
                            writer = null;
                            // Creating the directory at each reopen recreates the folder if it was
                            // removed meanwhile.
                            Directory.CreateDirectory(_directory);
                            // Append mode keeps earlier lines of the same day, FileShare.Read lets
                            // readers open the file while it is written, and no BOM is emitted, so
                            // the file stays pure JSON lines.
                            writer = new StreamWriter(
                                new FileStream(Path.Combine(_directory,
                                    entry.FileDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".jsonl"),
                                    FileMode.Append, FileAccess.Write, FileShare.Read, 65536),
                                new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), 65536);
                            fileDate = entry.FileDate;
                        }
                        // Example: 3 queue-full drops plus 2 cool-down skips yield one warning
                        // "skipped 5 messages" written just before the current message.
                        var pending = Interlocked.Exchange(ref _fileDrops, 0) + compensatedSinceSuccess;
                        compensatedSinceSuccess = 0;
                        if (pending > 0)
                            Write(writer, Warning(entry,
                                $"File logging skipped {pending} messages (queue full or storage unavailable)."));
                        Write(writer, entry.Message);
                        // Flushes at most once per 250 ms during a burst; the flush after draining
                        // covers the rest.
                        if (_clock.GetUtcNow() >= lastFlush) { writer.Flush(); lastFlush = _clock.GetUtcNow().AddMilliseconds(250); }
                    }
                    catch (Exception ex)
                    {
                        // Counts the current message, drops the writer so the next attempt reopens
                        // the file, and starts a five-second cool-down.
                        compensatedSinceSuccess++;
                        ReportFailure("file logging", ex);
                        try { writer?.Dispose(); } catch { }
                        writer = null;
                        retryAfter = _clock.GetUtcNow().AddSeconds(5);
                    }
                }
                // Flushing before blocking puts everything written so far on disk while the queue
                // is idle.
                try { writer?.Flush(); } catch (Exception ex) { ReportFailure("file flush", ex); }
                // Blocks this dedicated thread synchronously; false means the queue was completed
                // and fully drained, ending the loop.
                if (!_files.Reader.WaitToReadAsync().AsTask().GetAwaiter().GetResult()) break;
            }
            // Any loss not yet reported, including drops raced in before completion, goes into one
            // final summary.
            var remaining = Interlocked.Exchange(ref _fileDrops, 0) + compensatedSinceSuccess;
            // A clean close does not prove that the file is still healthy: a
            // previous write/flush can have failed after the queue was emptied.
            // Record that summary in the technical log and attempt it on disk.
            if (remaining > 0 && last is not null)
            {
                var summary = Warning(last,
                    $"File logging skipped {remaining} messages (queue full or storage unavailable).");
                _technicalLog?.Invoke(summary);
                // If the last write failed there is no writer, and the summary reaches only the
                // technical log.
                if (writer is not null) Write(writer, summary);
            }
        }
        catch (Exception ex) { ReportFailure("file worker", ex); }
        finally { try { writer?.Dispose(); } catch (Exception ex) { ReportFailure("file close", ex); } }
    }

    // Writes one complete JSONL record per log message.
    private static void Write(StreamWriter writer, DtoLogicLogMessage message) =>
        writer.WriteLine(JsonSerializer.Serialize(message, JsonOptions));

    /// <summary>
    /// Runs on the client thread; compensatedDrops accumulates losses across failed sends until a
    /// send succeeds.
    /// </summary>
    private void ProcessClients()
    {
        Entry? last = null;
        long compensatedDrops = 0;
        try
        {
            while (true)
            {
                while (_clients.Reader.TryRead(out var entry))
                {
                    last = entry;
                    // After Dispose's five-second deadline, remaining queued entries are abandoned
                    // instead of sent.
                    _clientStop.Token.ThrowIfCancellationRequested();
                    try
                    {
                        // Merges producer drops into the local count before deciding whether a
                        // summary is due.
                        compensatedDrops += Interlocked.Exchange(ref _clientDrops, 0);
                        if (compensatedDrops > 0)
                            Send(Warning(entry,
                                $"Designer logging skipped {compensatedDrops} messages (queue full or client unavailable)."));
                        // Reached only when the summary send succeeded; if it threw, the count
                        // survives and the catch adds the current message.
                        compensatedDrops = 0;
                        Send(entry.Message);
                    }
                    catch (OperationCanceledException) when (_clientStop.IsCancellationRequested) { throw; }
                    catch (Exception ex)
                    {
                        // Every unsent message (including the one whose send just
                        // timed out) is counted once as diagnostic loss; the file
                        // sink remains independently bounded.
                        compensatedDrops++;
                        // A single failure can represent an arbitrarily long loss
                        // streak. Report once at its start; successful delivery
                        // injects one explicit summary and resets the warning state.
                        if (compensatedDrops == 1) ReportFailure("Designer delivery", ex);
                    }
                }
                // Waiting with the stop token lets cancellation end the wait even when no more
                // entries arrive.
                if (!_clients.Reader.WaitToReadAsync(_clientStop.Token).AsTask().GetAwaiter().GetResult()) break;
            }
            // On a clean completion the remaining losses are sent as a final summary.
            var remaining = Interlocked.Exchange(ref _clientDrops, 0) + compensatedDrops;
            if (remaining > 0 && last is not null)
                Send(Warning(last,
                    $"Designer logging skipped {remaining} messages (queue full or client unavailable)."));
        }
        catch (OperationCanceledException) when (_clientStop.IsCancellationRequested) { }
        catch (Exception ex) { ReportFailure("Designer worker", ex); }
    }

    /// <summary>
    /// A missing notifier or null task counts as delivered; WaitAsync throws on the five-second
    /// timeout or on cancellation, but does not cancel the underlying send.
    /// </summary>
    private void Send(DtoLogicLogMessage message) =>
        (_notify?.Invoke(message) ?? Task.CompletedTask).WaitAsync(TimeSpan.FromSeconds(5),
            _clientStop.Token).GetAwaiter().GetResult();

    /// <summary>
    /// Exceptions from Serilog itself are swallowed so a failing report never ends a consumer
    /// thread.
    /// </summary>
    private static void ReportFailure(string destination, Exception error)
    {
        try { Log.Error(error, "Logic log {Destination} failed", destination); }
        catch { }
    }

    /// Completes both queues, waits for the consumers to finish and cancels
    /// client delivery after five seconds.
    public void Dispose()
    {
        // Complete under the same gate that Enqueue uses, so no producer can
        // land a message between completion and the dropped-count record.
        lock (_gate)
        {
            // A second Dispose returns at once instead of joining again.
            if (_stopped) return;
            _stopped = true;
            // Completion lets the consumers drain what is queued; afterwards WaitToReadAsync
            // returns false.
            _files.Writer.TryComplete();
            _clients.Writer.TryComplete();
        }
        // Only the client consumer observes this token; the file consumer drains everything
        // regardless.
        _clientStop.CancelAfter(TimeSpan.FromSeconds(5));
        // Joins have no timeout, so Dispose blocks until every queued file write has finished.
        _fileThread.Join(); _clientThread.Join();
        // The token is disposed only after both threads, which read it, have exited.
        _clientStop.Dispose();
    }
}
