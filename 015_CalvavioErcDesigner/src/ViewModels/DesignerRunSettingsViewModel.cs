/*
 * Holds the launch options for a designer run, such as language, skill level, team count and team
 * info, against the choices and limits defined in room settings. Room settings decide which
 * options appear. Refresh compares a snapshot of those settings with the last one and corrects
 * stored values that no longer fit. Error gives the first validation message, or an empty string.
 * Selection refreshes, validates, and returns only the options that are shown.
 */
using Calvavio.ErcBasics.Config;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Calvavio.ErcDesigner.ViewModels;

public sealed class DesignerRunSettingsViewModel : INotifyPropertyChanged
{
    private readonly RoomSettingsViewModel room;
    private CfgDesignerRunSettings values = new();
    private string? lastConfiguration;
    public event PropertyChangedEventHandler? PropertyChanged;
    public DesignerRunSettingsViewModel(RoomSettingsViewModel room) =>
        this.room = room;
    /// <summary>
    /// Every property change also raises Error, so the validation text stays current. Changed("")
    /// raises the empty name, which by the INotifyPropertyChanged convention means all properties
    /// changed.
    /// </summary>
    private void Changed([CallerMemberName] string name = "") {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        if (name != nameof(Error))
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Error)));
    }
    /// <summary>
    /// Splits on commas, trims, drops empty entries and duplicates: "en, de,,en" gives ["en","de"].
    /// A null text gives an empty array.
    /// </summary>
    private static string[] Choices(string text) =>
        (text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct().ToArray();
    public string[] Languages => Choices(room.Languages);
    public string[] SkillLevels => Choices(room.SkillLevels);
    /// <summary>
    /// A single choice is not offered as a setting; Selection then reports null for it.
    /// </summary>
    public bool HasLanguage => Languages.Length > 1;
    public bool HasSkillLevel => SkillLevels.Length > 1;
    public bool HasTeamCount => room.RequestTeamCount;
    public bool HasTeamInfo => room.RequestTeamInfo;
    public bool HasSettings => HasLanguage || HasSkillLevel || HasTeamCount || HasTeamInfo;
    public bool NoSettings => !HasSettings;
    public string TeamCountLabel => $"Team count ({room.TeamCountMinimum} - {room.TeamCountMaximum})";
    public string Language { get => values.Language; set { if (values.Language != value) { values.Language = value; Changed(); } } }
    public string SkillLevel { get => values.SkillLevel; set { if (values.SkillLevel != value) { values.SkillLevel = value; Changed(); } } }
    public string TeamCount { get => values.TeamCount; set { if (values.TeamCount != value) { values.TeamCount = value; Changed(); } } }
    public string TeamInfo { get => values.TeamInfo; set { if (values.TeamInfo != value) { values.TeamInfo = value; Changed(); } } }
    public string Error
    {
        get
        {
            // The room range is checked first, so the int.Parse calls below only run once both
            // bounds are known to parse.
            if (HasTeamCount && (string.IsNullOrWhiteSpace(room.TeamCountMinimum) ||
                string.IsNullOrWhiteSpace(room.TeamCountMaximum) ||
                !int.TryParse(room.TeamCountMinimum, out var minimum) || minimum < 1 ||
                !int.TryParse(room.TeamCountMaximum, out var maximum) || maximum < minimum))
                return "Set a valid team count range in Room settings.";
            // NumberStyles.None rejects signs, spaces and separators, so "+3" or " 3" fail here.
            if (HasTeamCount && (!int.TryParse(TeamCount, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var count) ||
                count < int.Parse(room.TeamCountMinimum) || count > int.Parse(room.TeamCountMaximum)))
                return "Enter a team count within the configured range.";
            return HasTeamInfo && string.IsNullOrWhiteSpace(TeamInfo) ? "Enter team info for Designer runs." : "";
        }
    }
    public void Load(CfgDesignerRunSettings? saved)
    {
        values = saved is null ? new() : new() {
            Language = saved.Language,
            SkillLevel = saved.SkillLevel,
            TeamCount = saved.TeamCount,
            TeamInfo = saved.TeamInfo
        };
        // Clearing the snapshot makes Refresh treat the configuration as changed and notify all
        // properties.
        lastConfiguration = null;
        Refresh();
    }
    public CfgDesignerRunSettings Save() => new() { Language = Language, SkillLevel = SkillLevel, TeamCount = TeamCount, TeamInfo = TeamInfo };
    public void Refresh()
    {
        // A fingerprint of every room setting this view model reads; a difference from the last
        // one marks the configuration as changed.
        var configuration = $"{room.Languages}|{room.SkillLevels}|{room.RequestTeamCount}|{room.TeamCountMinimum}|{room.TeamCountMaximum}|{room.RequestTeamInfo}";
        var configurationChanged = configuration != lastConfiguration;
        // FirstOrDefault yields null when there are no choices.
        if (!Languages.Contains(Language)) Language = Languages.FirstOrDefault();
        if (!SkillLevels.Contains(SkillLevel)) SkillLevel = SkillLevels.FirstOrDefault();
        // The team count is reset to the minimum only when the range is valid, the configuration
        // changed or no count exists, and the entered value is unparsable or out of range. For
        // example, with range 2–6 after a change, "9" becomes "2".
        if (HasTeamCount && int.TryParse(room.TeamCountMinimum, out var min) && min > 0 &&
            int.TryParse(room.TeamCountMaximum, out var max) && max >= min &&
            (configurationChanged || TeamCount is null) && (!int.TryParse(TeamCount, out var entered) || entered < min || entered > max))
            TeamCount = min.ToString(System.Globalization.CultureInfo.InvariantCulture);
        TeamInfo ??= "Designer test";
        lastConfiguration = configuration;
        if (configurationChanged) Changed("");
    }
    internal DesignerRunSelection Selection()
    {
        // Refreshing first lets values adapt to room settings edited since the last Refresh.
        Refresh();
        if (!string.IsNullOrEmpty(Error)) throw new InvalidOperationException(Error);
        return new(
            HasLanguage ? Language : null,
            HasSkillLevel ? SkillLevel : null,
            HasTeamCount ? TeamCount : null,
            HasTeamInfo ? TeamInfo.Trim() : null);
    }
}
