/*
 * Edits the skill-level condition of one dependency arrow by wrapping a CfgDependency and
 * mirroring its LimitSkillLevels flag and SkillLevels array. Refresh rebuilds the option list from
 * a comma-separated list of defined level names plus the names already stored. Each option calls
 * SaveSelection when it is toggled, and SaveSelection writes the checked names back into the
 * configuration. Every change goes through Notify, which raises change events for all derived
 * display properties together.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Calvavio.ErcBasics.Config;

namespace Calvavio.ErcDesigner.ViewModels;

public sealed class ArrowPropertiesViewModel(CfgDependency configuration) : INotifyPropertyChanged
{
    public CfgDependency Configuration { get; } = configuration;
    public ObservableCollection<ArrowSkillLevelOption> SkillLevels { get; } = [];

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Only a true value does anything here: it clears IsLimited. A false value is ignored, so
    /// switching to limited has to go through IsLimited.
    /// </summary>
    public bool IsUnconditional { get => !Configuration.LimitSkillLevels; set { if (value) IsLimited = false; } }
    public bool IsLimited { get => Configuration.LimitSkillLevels; set { Configuration.LimitSkillLevels = value; Notify(); } }
    /// <summary>
    /// True when more than one defined option exists, when the path is already limited, or when
    /// levels are stored. For example, one defined level, no limit and nothing stored gives false.
    /// </summary>
    public bool CanChooseSkillLevels => SkillLevels.Count(option => option.IsDefined) > 1 || IsLimited || (Configuration.SkillLevels?.Length ?? 0) > 0;

    /// <summary>
    /// For example, limited with stored levels Novice and Expert gives "[Novice, Expert]".
    /// Unlimited gives an empty label.
    /// </summary>
    public string ArrowLabel => IsLimited ? "[" + string.Join(", ", Configuration.SkillLevels ?? []) + "]" : string.Empty;

    public string SelectionMessage => IsLimited
        ? (SkillLevels.Any(option => option.IsSelected && option.IsDefined)
            ? "This path is used only for the selected skill levels."
            : "This path is disabled: no currently defined skill levels are selected.")
        : string.Empty;

    public void Refresh(string configuredLevels)
    {
        // For example, "A, b,,B" becomes ["A", "b"]: empty entries are dropped, entries are
        // trimmed, and the case-insensitive Distinct keeps the first spelling.
        var configured = (configuredLevels ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var selected = Configuration.SkillLevels ?? [];
        SkillLevels.Clear();
        // Takes the case-insensitive union of defined and stored names. A stored name that is
        // missing from the defined list becomes an option with IsDefined false, so a stale
        // selection stays visible.
        foreach (var name in configured.Concat(selected).Distinct(StringComparer.OrdinalIgnoreCase))
            SkillLevels.Add(new(name, configured.Contains(name, StringComparer.OrdinalIgnoreCase), selected.Contains(name, StringComparer.OrdinalIgnoreCase), SaveSelection));
        Notify();
    }

    private void SaveSelection()
    {
        // Stores every checked name in list order, including names that are no longer defined.
        // Such names survive a save until they are unchecked.
        Configuration.SkillLevels = [.. SkillLevels.Where(option => option.IsSelected).Select(option => option.Name)];
        Notify();
    }

    private void Notify()
    {
        foreach (var property in new[] { nameof(IsLimited), nameof(IsUnconditional), nameof(CanChooseSkillLevels), nameof(SelectionMessage), nameof(ArrowLabel) })
            PropertyChanged?.Invoke(this, new(property));
    }
}

public sealed class ArrowSkillLevelOption(string name, bool isDefined, bool isSelected, Action changed) : INotifyPropertyChanged
{
    private bool _isSelected = isSelected;
    private readonly Action _changed = changed;
    public string Name { get; } = name;
    public bool IsDefined { get; } = isDefined;
    public string Label => IsDefined ? Name : Name + " (no longer defined)";

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // The equality guard keeps redundant binding writes from triggering a save.
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new(nameof(IsSelected)));
            // Runs after the field is updated, so SaveSelection already reads the new state.
            _changed();
        }
    }
}
