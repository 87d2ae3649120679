/*
 * Edits the quick controls of one room: keyboard shortcuts or hardware conditions that run a task
 * on a lock, switch or operation, or a game host control. The caller passes the room's lock,
 * switch, operation and hint collections, and their change events keep the items' target and hint
 * lists current. SetRoom turns the room's config records into QuickControlModel items and selects
 * the first one. SaveRoom writes the items back and keeps only the command fields that fit each
 * item's command type. DeleteObject, RenameObject and ContainsObject keep the object ids in
 * hardware conditions in step with objects deleted or renamed elsewhere.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.ViewModels;

public class QuickControlViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// These collections are owned by the caller. This class only reads them and subscribes to
    /// their change events.
    /// </summary>
    private readonly ObservableCollection<LogicComponentModel> _locks;
    private readonly ObservableCollection<LogicComponentModel> _switches;
    private readonly ObservableCollection<LogicComponentModel> _operations;
    private readonly ObservableCollection<HintModel> _hints;
    private QuickControlModel? _selectedItem;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Holds the quick controls of the open room. SetRoom fills it, NewItem and DeleteItem change
    /// it, and CloseRoom empties it.
    /// </summary>
    public ObservableCollection<QuickControlModel> ItemCollection { get; }
    /// <summary>
    /// Holds every lock, switch and operation together, sorted by Name. RebuildTargets rebuilds it,
    /// and each item gets it through SetTargets.
    /// </summary>
    public ObservableCollection<LogicComponentModel> Targets { get; }

    public QuickControlTriggerType[] TriggerTypes { get; } =
    [
        QuickControlTriggerType.KeyboardShortcut,
        QuickControlTriggerType.HardwareCondition
    ];

    public QuickControlTargetType[] TargetTypes { get; } =
    [
        QuickControlTargetType.Lock,
        QuickControlTargetType.Switch,
        QuickControlTargetType.Operation
    ];

    public GameHostControlCategory[] GameHostCategories { get; } =
    [
        GameHostControlCategory.General,
        GameHostControlCategory.Hints,
        GameHostControlCategory.ActiveTasks
    ];

    /// <summary>
    /// Holds 85 key names, built once per view model: letters, digit keys, function keys, numpad
    /// keys and 15 named keys.
    /// </summary>
    public string[] KeyOptions { get; } = BuildKeyOptions();

    public QuickControlViewModel(ObservableCollection<LogicComponentModel> locks, ObservableCollection<LogicComponentModel> switches,
        ObservableCollection<LogicComponentModel> operations, ObservableCollection<HintModel> hints)
    {
        _locks = locks;
        _switches = switches;
        _operations = operations;
        _hints = hints;
        ItemCollection = [];
        Targets = [];
        // All three target collections share one handler, so any add, remove or reset rebuilds the
        // whole Targets list.
        _locks.CollectionChanged += TargetCollection_CollectionChanged;
        _switches.CollectionChanged += TargetCollection_CollectionChanged;
        _operations.CollectionChanged += TargetCollection_CollectionChanged;
        _hints.CollectionChanged += Hints_CollectionChanged;
        // ItemCollection is still empty here, so this call only fills Targets.
        RebuildTargets();
    }

    public QuickControlModel? SelectedItem
    {
        get => _selectedItem;
        set
        {
            // Assigning the same instance again raises no PropertyChanged event.
            if (ReferenceEquals(_selectedItem, value))
            {
                return;
            }
            _selectedItem = value;
            NotifyPropertyChanged();
        }
    }

    public void SetRoom(RoomModel room)
    {
        ItemCollection.Clear();
        // A room with no QuickControls list loads as an empty collection.
        foreach (var cfg in room.LogicConfiguration.QuickControls ?? [])
        {
            // Looks up the command's target by id among the current Targets. If the id is missing
            // or unknown, target is null and GetTargetType returns the enum default.
            var target = Targets.FirstOrDefault(target => target.Id == cfg.Command?.TargetId);
            // Fields missing from the config fall back to defaults: a keyboard shortcut trigger,
            // no modifiers, a Task command and an empty attribute set.
            var item = new QuickControlModel(cfg.Id)
            {
                Name = cfg.Name,
                AvailableWhenGameRunning = cfg.AvailableWhenGameRunning,
                AvailableWhenGameStopped = cfg.AvailableWhenGameStopped,
                TriggerType = cfg.Trigger?.TriggerType ?? QuickControlTriggerType.KeyboardShortcut,
                Key = cfg.Trigger?.Key,
                Modifiers = cfg.Trigger?.Modifiers ?? QuickControlKeyModifiers.None,
                CommandType = cfg.Command?.CommandType ?? QuickControlCommandType.Task,
                CommandAttributes = cfg.Command?.Attributes ?? []
            };
            item.SetTargets(Targets);
            item.SetHints(_hints);
            if (item.CommandType == QuickControlCommandType.Task)
            {
                item.TargetType = GetTargetType(target);
                item.TargetId = cfg.Command?.TargetId;
                item.Function = cfg.Command?.Function ?? QuickControlFunction.None;
                // UnlockDurationSeconds is copied only when it is positive. Zero or negative
                // values leave the model's own default in place.
                if (cfg.Command?.UnlockDurationSeconds > 0)
                {
                    item.UnlockDurationSeconds = cfg.Command.UnlockDurationSeconds;
                }
            }
            else
            {
                // For a game host command, the category is derived from the control, so the
                // category and control selections stay consistent.
                var gameHostControl = cfg.Command?.GameHostControl ?? GameHostControl.None;
                item.GameHostCategory = QuickControlModel.GetCategory(gameHostControl);
                item.GameHostControl = gameHostControl;
                item.SpecificHintId = cfg.Command?.HintId;
                item.MicrophoneDestinationId = cfg.Command?.MicrophoneDestinationId;
            }
            foreach (var condition in cfg.Trigger?.Conditions ?? [])
            {
                item.Conditions.Add(new ConditionModel
                {
                    ObjectId = condition.ObjectId,
                    ConditionOperator = condition.ConditionOperator,
                    Value = condition.Value
                });
            }
            ItemCollection.Add(item);
        }
        // Selects the first loaded item, or null when the room has none.
        SelectedItem = ItemCollection.FirstOrDefault();
    }

    public void SaveRoom(RoomModel room)
    {
        // Replaces the room's whole QuickControls list. Items deleted in the editor are therefore
        // dropped from the config.
        room.LogicConfiguration.QuickControls = [.. ItemCollection.Select(item => new CfgQuickControl
        {
            Id = item.Id,
            Name = item.Name,
            AvailableWhenGameRunning = item.AvailableWhenGameRunning,
            AvailableWhenGameStopped = item.AvailableWhenGameStopped,
            Trigger = new CfgQuickControlTrigger
            {
                TriggerType = item.TriggerType,
                Key = item.Key,
                Modifiers = item.Modifiers,
                Conditions = [.. item.Conditions.Select(condition => new CfgCondition
                {
                    ObjectId = condition.ObjectId,
                    ConditionOperator = condition.ConditionOperator,
                    Value = condition.Value
                })]
            },
            Command = new CfgQuickControlCommand
            {
                CommandType = item.CommandType,
                TargetId = item.CommandType == QuickControlCommandType.Task ? item.Target?.Id : null,
                Function = item.CommandType == QuickControlCommandType.Task ? item.Function : QuickControlFunction.None,
                UnlockDurationSeconds = item.CommandType == QuickControlCommandType.Task && item.Function == QuickControlFunction.UnlockTemporarily
                    ? item.UnlockDurationSeconds : 0,
                GameHostControl = item.CommandType == QuickControlCommandType.GameHost ? item.GameHostControl : GameHostControl.None,
                HintId = item.CommandType == QuickControlCommandType.GameHost && item.GameHostControl == GameHostControl.ShowSpecificHint ? item.SpecificHintId : null,
                MicrophoneDestinationId = item.SelectMicrophoneDestination ? item.MicrophoneDestinationId : null,
                Attributes = item.CommandAttributes
            }
        })];
    }

    /// <summary>
    /// SelectedItem is cleared before the items, so no stale selection points into the emptied
    /// list.
    /// </summary>
    public void CloseRoom()
    {
        SelectedItem = null;
        ItemCollection.Clear();
    }

    public void DeleteObject(string objectId)
    {
        foreach (var item in ItemCollection)
        {
            // ToArray takes a snapshot of the matches, because removing from Conditions while
            // enumerating it directly would throw.
            foreach (var condition in item.Conditions.Where(condition => condition.ObjectId == objectId).ToArray())
            {
                item.Conditions.Remove(condition);
            }
        }
    }

    public void RenameObject(string oldObjectId, string newObjectId)
    {
        foreach (var condition in ItemCollection.SelectMany(item => item.Conditions))
        {
            if (condition.ObjectId == oldObjectId)
            {
                condition.ObjectId = newObjectId;
            }
        }
    }

    /// <summary>
    /// Adds one line to referenceInfo for each quick control with a condition on the object.
    /// Returns true if there was at least one.
    /// </summary>
    public bool ContainsObject(string objectId, List<string> referenceInfo)
    {
        var items = ItemCollection
            .Where(item => item.Conditions.Any(condition => condition.ObjectId == objectId))
            .ToArray();
        foreach (var item in items)
        {
            referenceInfo.Add($"Hardware condition, Quick Control: {item.Name}");
        }
        return items.Length > 0;
    }

    public QuickControlModel NewItem()
    {
        // The new item starts with a keyboard shortcut trigger, is enabled both while the game
        // runs and while it is stopped, and becomes the selection.
        var item = new QuickControlModel(CreateId())
        {
            Name = "New Quick Control",
            AvailableWhenGameRunning = true,
            AvailableWhenGameStopped = true,
            TriggerType = QuickControlTriggerType.KeyboardShortcut
        };
        item.SetTargets(Targets);
        item.SetHints(_hints);
        ItemCollection.Add(item);
        SelectedItem = item;
        return item;
    }

    public void DeleteItem(QuickControlModel? item)
    {
        if (item == null)
        {
            return;
        }
        // The index is read before the removal, so the selection can move to the neighbour that
        // takes the deleted item's place.
        var index = ItemCollection.IndexOf(item);
        ItemCollection.Remove(item);
        if (ReferenceEquals(SelectedItem, item))
        {
            // Example: with 3 items, deleting the selected last item (index 2) leaves 2 items, and
            // Math.Min(2, 1) selects index 1. Deleting index 0 selects the former second item.
            SelectedItem = ItemCollection.Count == 0 ? null : ItemCollection[Math.Min(index, ItemCollection.Count - 1)];
        }
    }

    /// <summary>
    /// Returns the lowest free id of the form Qc followed by a number. For example, if Qc1 and Qc3
    /// exist, it returns Qc2.
    /// </summary>
    private string CreateId()
    {
        var index = 1;
        while (ItemCollection.Any(item => item.Id == $"Qc{index}"))
        {
            index++;
        }
        return $"Qc{index}";
    }

    private void TargetCollection_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        RebuildTargets();
    }

    /// <summary>
    /// Pushes the whole hint collection again to every item after any change.
    /// </summary>
    private void Hints_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        foreach (var item in ItemCollection)
        {
            item.SetHints(_hints);
        }
    }

    /// <summary>
    /// Items whose target was removed from all three collections have their Target cleared first.
    /// This happens before Targets is rebuilt and handed to each item again.
    /// </summary>
    private void RebuildTargets()
    {
        var currentTargets = _locks.Concat(_switches).Concat(_operations).ToArray();
        foreach (var item in ItemCollection.Where(item => item.Target != null && !currentTargets.Contains(item.Target)))
        {
            item.Target = null;
        }
        Targets.Clear();
        foreach (var target in currentTargets.OrderBy(target => target.Name))
        {
            Targets.Add(target);
        }
        foreach (var item in ItemCollection)
        {
            item.SetTargets(Targets);
        }
    }

    private static QuickControlTargetType GetTargetType(LogicComponentModel? target)
    {
        // A null target, or any other PresentationType, maps to the enum's default value.
        return target?.PresentationType switch
        {
            PresentationType.Switch => QuickControlTargetType.Switch,
            PresentationType.Operation => QuickControlTargetType.Operation,
            PresentationType.Lock => QuickControlTargetType.Lock,
            _ => default
        };
    }

    private static string[] BuildKeyOptions()
    {
        var keys = new List<string>();
        keys.AddRange(Enumerable.Range('A', 26).Select(value => ((char)value).ToString()));
        keys.AddRange(Enumerable.Range(0, 10).Select(value => $"D{value}"));
        keys.AddRange(Enumerable.Range(1, 24).Select(value => $"F{value}"));
        keys.AddRange(Enumerable.Range(0, 10).Select(value => $"NumPad{value}"));
        keys.AddRange(
        [
            "Escape", "Enter", "Space", "Tab", "Back", "Insert", "Delete",
            "Home", "End", "PageUp", "PageDown", "Left", "Right", "Up", "Down"
        ]);
        return [.. keys];
    }

    private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
