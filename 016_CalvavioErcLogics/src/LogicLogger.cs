/*
 * Holds one process-wide logger whose current pipeline is swapped atomically by Start and Stop and
 * read with Volatile.Read on every log call, so calls before Start or after Stop are ignored.
 * Static helpers build messages at fixed levels and pass them through Enqueue, which fills in
 * Source from the event source context and turns script-originated game info into script info.
 * LogRequest inspects incoming dispatchables and logs either a warning for presentation,
 * configuration or zone actions whose component cannot be resolved, or a "Requested" line. The
 * technical log callback maps each level onto Serilog.
 */
using System;
using System.Threading;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcControl.Dispatcher;
using Serilog;

namespace Calvavio.ErcLogics;

/// <summary>
/// Provides methods to log logic messages.
/// </summary>
public class LogicLogger
{
    public const string cSubjectGameControl = "GameControl";
    public const string cInputEvent = "InputHandler";
    /// <summary>
    /// Null while stopped; replaced only through Interlocked.Exchange.
    /// </summary>
    private LogicLogPipeline? _pipeline;

    private LogicLogger()
    {
    }

    internal static LogicLogger Instance { get; } = new();
    /// <summary>
    /// Returns false whenever no pipeline is running.
    /// </summary>
    public static bool IsCurrentFile(bool production, string id) =>
        Volatile.Read(ref Instance._pipeline)?.IsCurrentFile(production, id) == true;

    /// <summary>
    /// Starts the log pipeline: JSONL files under logDirectory (none when it is null) and the
    /// clients through the event notifier, then logs a start message.
    /// </summary>
    internal void Start(string? logDirectory, string? roomName, bool production)
    {
        // The new pipeline is installed before the old one is disposed, so the old one drains on
        // this thread while the new one already accepts messages. EventNotifier is read at each
        // send, so a notifier set later by Init still receives messages.
        Interlocked.Exchange(ref _pipeline, new LogicLogPipeline(logDirectory, roomName ?? "", production, ProcessSerilog,
            message => LogicMaster.Instance.EventNotifier?.SendLogicLogMessageAsync(message) ?? Task.CompletedTask))?.Dispose();
        // The start message goes into the newly installed pipeline.
        Enqueue(new DtoLogicLogMessage
        {
            LogLevel = LogicLogLevel.GameInfo,
            Subject = cSubjectGameControl,
            Message = ">>>>>>>>>>>>> Start Game Logics",
        });
    }

    /// <summary>
    ///  Stops the logger by logging a stop message and shutting down the log pipeline.
    /// </summary>
    internal void Stop()
    {
        // Enqueued before the pipeline is removed, so Dispose still writes and delivers it while
        // draining.
        Enqueue(new DtoLogicLogMessage
        {
            LogLevel = LogicLogLevel.GameInfo,
            Subject = cSubjectGameControl,
            Message = ">>>>>>>>>>>>> Stop Game Logics",
        });
        Interlocked.Exchange(ref _pipeline, null)?.Dispose();
    }

    internal void ResetGameLog()
    {
        // Bypasses Enqueue, so Source is set here and the script-level reclassification does not
        // apply.
        var logMessage = new DtoLogicLogMessage
        {
            LogLevel = LogicLogLevel.GameInfo,
            Subject = cSubjectGameControl,
            Source = EventSourceContext.Current ?? "Logic",
            Message = ">>>>>>>>>>>>> Reset Game",
        };
        Volatile.Read(ref this._pipeline)?.Enqueue(logMessage, reset: true);
    }

    /// <summary>
    /// Enqueues a logic log message for processing.
    /// </summary>
    private void Enqueue(DtoLogicLogMessage logMessage)
    {
        // An explicit Source is kept; otherwise the current event source is used, then "Logic".
        logMessage.Source ??= EventSourceContext.Current ?? "Logic";
        // Example: a GameInfo message with Source "Door > Script: Open" becomes ScriptInfo;
        // operator actions stay GameInfo.
        if (!logMessage.IsOperatorAction && logMessage.LogLevel == LogicLogLevel.GameInfo &&
            (logMessage.Subject?.StartsWith("Script: ", StringComparison.Ordinal) == true ||
             logMessage.Source.StartsWith("Script: ", StringComparison.Ordinal) ||
             logMessage.Source.Contains(" > Script: ", StringComparison.Ordinal)))
            logMessage.LogLevel = LogicLogLevel.ScriptInfo;
        Volatile.Read(ref this._pipeline)?.Enqueue(logMessage);
    }

    /// <summary>
    /// Logs a Dispatchable request with additional information.
    /// </summary>
    public static void LogRequest(Dispatchable request)
    {
        // While this scope is open, messages logged below take request.Source as their Source.
        using var _ = EventSourceContext.Begin(request.Source);
        Log.Debug("Received {@Request}", request);

        switch (request)
        {
            case DispatchableAction action:
                // Maps each presentation action to the presentation type its target component must
                // have; other actions get null.
                var expectedPresentation = action.ActionType is
                    ActionType.SetPresentation or ActionType.ClearPresentation or
                    ActionType.DisplayAnimation or ActionType.EndDisplayAnimation ? PresentationType.Display7 :
                    action.ActionType is ActionType.SetCompassPresentation or ActionType.ClearCompassPresentation
                        ? PresentationType.CompassDisplayMatrix
                        : action.ActionType is ActionType.SetContactControl or ActionType.ClearContactControl
                            ? PresentationType.ContactControlMatrix
                            : default(PresentationType?);
                // These actions never produce a "Requested" line; they are logged only when their
                // component cannot be resolved.
                if (expectedPresentation.HasValue ||
                    action.ActionType is ActionType.Configure or ActionType.ConfigureComponent or ActionType.SetZone
                        or ActionType.ClearZone)
                {
                    // The task id comes from the "TaskId" attribute; zone actions fall back to
                    // ObjectId plus "_zones", so ObjectId "Hall" gives "Hall_zones".
                    var taskId = action.TryGetAttribute<string>("TaskId", out var id) ? id :
                        action.ActionType is ActionType.SetZone or ActionType.ClearZone ?
                            action.TryGetAttribute<string>(BuiltInAttributeKeys.ObjectId, out var objectId) ? objectId + "_zones" : null :
                            null;
                    var component = string.IsNullOrEmpty(taskId) ? null : LogicComponentManager.Instance.GetLogicComponent(taskId);
                    // For Configure, ConfigureComponent and zone actions only the component's
                    // existence is checked, not its presentation type.
                    if (component is null || expectedPresentation.HasValue && component.PresentationType != expectedPresentation)
                        LogWarning("Command", $"Cannot {LogicLogFormatter.Words(action.ActionType.ToString())}: unknown or incompatible component '{taskId}'.",
                            action.Source == "Operator" ? LogicLogEventKind.OperatorInjected : LogicLogEventKind.None);
                    return;
                }
                // Operator-sourced Effect actions are logged without the OperatorInjected flag.
                LogGameInfo("Request", "Requested: " + LogicLogFormatter.Words(action.ActionType.ToString()) +
                    LogicLogFormatter.Attributes(action.Attributes), false,
                    action.Source == "Operator" && action.ActionType != ActionType.Effect ? LogicLogEventKind.OperatorInjected : LogicLogEventKind.None);
                break;
            case DispatchableCommand command:
                // Discrete output commands for objects with subscribers are not logged here.
                if (command.CommandType.IsDiscreteOutputCommand() &&
                    CommandDispatcher.Instance.HasSubscribers(command.ObjectId)) break;
                LogGameInfo("Command", "Requested: " + LogicLogFormatter.Command(
                    command.ObjectId, command.CommandType, command.Attributes), false,
                    command.Source == "Operator" && command.CommandType != CommandType.SetProperty ? LogicLogEventKind.OperatorInjected : LogicLogEventKind.None);
                break;
        }
    }
    /// <summary>
    /// IsOperatorAction and the OperatorInjected flag are kept consistent: setting either one sets
    /// the other.
    /// </summary>
    internal static void LogGameInfo(string subject, string message, bool isOperatorAction = false, LogicLogEventKind eventKind = LogicLogEventKind.None, string? componentId = null, string? componentName = null) => Instance.Enqueue(new() { LogLevel = LogicLogLevel.GameInfo, Subject = subject, IsOperatorAction = isOperatorAction || eventKind.HasFlag(LogicLogEventKind.OperatorInjected), EventKind = eventKind | (isOperatorAction ? LogicLogEventKind.OperatorInjected : LogicLogEventKind.None), ComponentId = componentId, ComponentName = componentName, Message = message });
    internal static void LogScriptInfo(string subject, string message) => Instance.Enqueue(new() { LogLevel = LogicLogLevel.ScriptInfo, Subject = subject, Message = message });
    internal static void LogConsole(string subject, string message) => Instance.Enqueue(new() { LogLevel = LogicLogLevel.UserInfo, Subject = subject, Message = message });
    /// <summary>
    /// IsOperatorAction follows the OperatorInjected flag of the given event kind.
    /// </summary>
    internal static void LogWarning(string subject, string message, LogicLogEventKind eventKind = LogicLogEventKind.None) => Instance.Enqueue(new() { LogLevel = LogicLogLevel.Warning, IsOperatorAction = eventKind.HasFlag(LogicLogEventKind.OperatorInjected), EventKind = eventKind, Subject = subject, Message = message });
    internal static void LogError(string subject, string message) => Instance.Enqueue(new() { LogLevel = LogicLogLevel.Error, Subject = subject, Message = message });

    /// <summary>
    /// Runs on the pipeline's file thread as the technical log; levels not listed in the switch
    /// produce no Serilog entry.
    /// </summary>
    private void ProcessSerilog(DtoLogicLogMessage logMessage)
    {
        // Source "Logic" with message "Start" yields "Source: Logic, Start"; the :l format writes
        // this text without quotes.
        var text = $"{(string.IsNullOrEmpty(logMessage.Source) ? "" : $"Source: {logMessage.Source}, ")}{logMessage.Message}";
        switch (logMessage.LogLevel)
        {
            case LogicLogLevel.UserInfo:
            case LogicLogLevel.ScriptInfo:
            case LogicLogLevel.GameInfo:
                Log.Information("LogicLogger {Level}, Subject {Subject}, Message {Message:l}",
                    logMessage.LogLevel, logMessage.Subject, text);
                break;
            case LogicLogLevel.Warning:
                Log.Warning("LogicLogger Warning, Subject {Subject}, Message {Message:l}",
                    logMessage.Subject, text);
                break;
            case LogicLogLevel.Error:
                Log.Error("LogicLogger Error, Subject {Subject}, Message {Message:l}",
                    logMessage.Subject, text);
                break;
        }
    }

}
