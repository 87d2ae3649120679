/*
 * Display models for logic flow effects and for the logic log viewer. LogicFlowEffect turns a
 * command's non-empty attributes into one readable parameter line. LogicLogDocument holds one open
 * log, either live through a console view model or historical through a downloaded file, along
 * with its paging and scroll state. LogicLogFileItem formats a downloadable file's title, time
 * range and size. LogicLogMessage works out its display time, column width and major-event flag
 * from its timestamps and event flags, and LogicLogRun groups these messages under a numbered run.
 */
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.ViewModels;
using System.Collections.ObjectModel;

namespace Calvavio.ErcDesigner.DataModels;

/// <summary>Effect at this point whose node remains active after the point.</summary>
public sealed record LogicFlowEffect(double StartSeconds, string ObjectId, CommandInfoModel CommandInfo, string Parameters)
{
    /// <summary>
    /// True only when at least one attribute survived the filter in FromCommand, since joining
    /// nothing gives an empty string.
    /// </summary>
    public bool HasParameters => Parameters.Length > 0;

    /// <summary>Creates a display effect from a command.</summary>
    internal static LogicFlowEffect FromCommand(CommandModel command)
    {
        // Attributes whose value is null or an empty string are dropped. The rest are formatted in
        // the order GetAttributes yields them and joined with " · ", e.g. "Intensity: 50% · Fade
        // Time: 2 s".
        var parameters = command.GetAttributes()
            .Where(attribute => attribute.Value is not null and not "")
            .Select(FormatAttribute);
        // The start time is CommandPointInTime expressed as total seconds.
        return new LogicFlowEffect(command.CommandPointInTime.TotalSeconds, command.ObjectId,
            command.CommandInfo, string.Join(" · ", parameters));
    }

    private static string FormatAttribute(AttributeModel attribute)
    {
        // The value is formatted by its runtime type: a TimeSpan as seconds with up to three
        // decimals, a Color as hex RGB without alpha, and a bool as On/Off. Doubles for the listed
        // attribute names become percentages, because "%" multiplies by 100, so 0.5 gives "50%".
        // The guarded double case must stay above the plain double case, or it would never match.
        var value = attribute.Value switch
        {
            TimeSpan time => $"{time.TotalSeconds:0.###} s",
            System.Drawing.Color color => $"#{color.R:X2}{color.G:X2}{color.B:X2}",
            bool active => active ? "On" : "Off",
            double number when attribute.Attribute is "Proportion" or "Intensity" or "Temperature" or "Volume" or "Level"
                => number.ToString("0.#%", System.Globalization.CultureInfo.CurrentCulture),
            double number => number.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture),
            _ => Convert.ToString(attribute.Value, System.Globalization.CultureInfo.CurrentCulture)
        };
        // Apart from the two fixed renames, a space is inserted at each lowercase-to-uppercase
        // boundary, so "FadeTime" becomes "Fade Time". Digits and runs of capitals get no space,
        // which is why "Duration2" has its own mapping.
        var name = attribute.Attribute switch
        {
            "Duration2" => "Off duration",
            "Param" => "Parameter",
            _ => System.Text.RegularExpressions.Regex.Replace(attribute.Attribute, "(?<=[a-z])(?=[A-Z])", " ")
        };
        return $"{name}: {value}";
    }
}

/// <summary>A log shown either live or from a downloaded file.</summary>
public sealed class LogicLogDocument
{
    public bool IsLive { get; init; }
    public required string Title { get; init; }
    public string? CoreId { get; init; }
    public DtoLogicLogFile? File { get; init; }
    public LogicsConsoleViewModel? Log { get; init; }
    /// <summary>
    /// Starts holding a single entry, 0.
    /// </summary>
    internal List<long> Offsets { get; } = [0];
    internal int PageIndex { get; set; }
    internal DtoLogicLogPage? Page { get; set; }
    internal double ScrollOffset { get; set; }

    /// <summary>Complete source identity for historical logs.</summary>
    public string ToolTip => IsLive ? "Live logic messages" :
        $"{ConfigurationName(File!.Configuration)} · {File.RoomName}\n{File.Id}";

    /// <summary>Uses the user-facing label for the active configuration.</summary>
    public static string ConfigurationName(string configuration) =>
        configuration == "Production" ? "Active" : configuration;
}

/// <summary>Historical date range or a custom range selected from a calendar.</summary>
public sealed record LogicLogPeriod(int? Days, string Name);

/// <summary>Daily log file offered for download.</summary>
public sealed class LogicLogFileItem(DtoLogicLogFile file)
{
    public DtoLogicLogFile File { get; } = file;
    public string Title => File.FileDate + " · " + File.RoomName;
    /// <summary>
    /// Sizes below 1024 are shown in bytes with thousand separators, and larger ones in whole
    /// kilobytes. For example, 5000 / 1024 = 4.88 is shown as "5 KB".
    /// </summary>
    public string Details => Range(File.FirstTimestamp, File.LastTimestamp) +
        " · " + (File.Length < 1024 ? $"{File.Length:N0} B" : $"{File.Length / 1024d:N0} KB");

    /// <summary>
    /// If either timestamp is missing, placeholder text is shown instead of a range.
    /// </summary>
    private static string Range(DateTimeOffset? first, DateTimeOffset? last) =>
        first is null || last is null ? "Time range unavailable" :
        $"{first:dd MMM HH:mm} – {last:dd MMM HH:mm}";
}


/// <summary>
/// Dispatcher-owned display model for a logic log entry.
/// </summary>
public class LogicLogMessage
{
    internal DtoLogicLogMessage? Original { get; set; }
    public TimeSpan Time { get; set; }
    public DateTime? TimestampUtc { get; set; }
    public DateTimeOffset? TimestampLocal { get; set; }
    public bool IsHistorical { get; set; }
    /// <summary>
    /// Width string for the context column: star-proportional for historical entries and a fixed
    /// 340 for live ones.
    /// </summary>
    public string ContextWidth => IsHistorical ? "2*" : "340";
    /// <summary>
    /// Historical entries show the full date with milliseconds. They use the local timestamp first,
    /// then the UTC timestamp converted to local time, then Time. Live entries show only Time, to
    /// hundredths.
    /// </summary>
    public string DisplayTime => IsHistorical
        ? (TimestampLocal?.ToString("yyyy-MM-dd HH:mm:ss.fff")
            ?? TimestampUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff")
            ?? Time.ToString(@"hh\:mm\:ss\.ff"))
        : Time.ToString(@"hh\:mm\:ss\.ff");
    public LogicLogEventKind EventKind { get; set; }
    public string? ComponentId { get; set; }
    public string? ComponentName { get; set; }
    public int RunNumber { get; set; }
    public LogicLogLevel LogLevel { get; set; }
    public string? LogLevelText { get; set; }
    public string? Subject { get; set; }
    public string? Source { get; set; }
    public bool IsOperatorAction { get; set; }
    public string? Message { get; set; }
    /// <summary>
    /// A message is major if it is an error, carries any event flag, or is an operator action.
    /// </summary>
    public bool IsMajorEvent => LogLevel == LogicLogLevel.Error ||
        EventKind != LogicLogEventKind.None || IsOperatorAction;
    /// <summary>Compact timestamp used when the navigation shows activity.</summary>
    public string NavigationTime => TimestampLocal?.ToString("HH:mm:ss") ??
        TimestampUtc?.ToLocalTime().ToString("HH:mm:ss") ?? Time.ToString(@"hh\:mm\:ss");

    /// <summary>Activity summary; other logic messages show their message text.</summary>
    public string NavigationText => string.IsNullOrEmpty(ComponentName) ||
        (EventKind & (LogicLogEventKind.ComponentActivated | LogicLogEventKind.ComponentCompleted)) == 0
        ? Message!
        : ((EventKind & LogicLogEventKind.ComponentCompleted) != 0 ? "Completed" : "Active") +
            ": " + ComponentName + (IsOperatorAction ? " — by Operator" : "");
}


/// <summary>Logical run starting after Play Setup; ended runs remain immutable.</summary>
public sealed class LogicLogRun
{
    public int Number { get; }
    public LogicLogMessage? StartMessage { get; }
    /// <summary>
    /// A null start message marks the catch-all "All events" run. Otherwise the name is "Run N · "
    /// plus the start timestamp in day-month-year form, with the same fallback order as
    /// DisplayTime.
    /// </summary>
    public string DisplayName => StartMessage is null
        ? "All events"
        : $"Run {Number} · " + (StartMessage.TimestampLocal?.ToString("dd-MM-yyyy HH:mm:ss")
            ?? StartMessage.TimestampUtc?.ToLocalTime().ToString("dd-MM-yyyy HH:mm:ss")
            ?? StartMessage.Time.ToString(@"hh\:mm\:ss"));
    /// <summary>
    /// Observable so bound views update as events are added.
    /// </summary>
    public ObservableCollection<LogicLogMessage> Events { get; } = [];

    /// <summary>
    /// Number and StartMessage are get-only, so they are fixed once the run is constructed.
    /// </summary>
    internal LogicLogRun(int number, LogicLogMessage? startMessage)
    {
        Number = number;
        StartMessage = startMessage;
    }
}
