/*
 * Holds the editable hints of the open room and a filtered view of the logic components a hint may
 * point to. SetRoom builds hint models from the room's logic configuration, and the user edits
 * them through NewItem, DeleteItem and SelectedItem. SaveRoom then writes them back as a new array
 * that replaces the room's hints. The constructor watches the given component collection, so a
 * hint drops its task link when that task is removed. SetRoom adds without clearing, so CloseRoom
 * must run before another room is loaded.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Interfaces;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.DataModels;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Data;

namespace Calvavio.ErcDesigner.ViewModels;
public class HintViewModel : INotifyPropertyChanged
{
    private readonly ObservableCollection<HintModel> _itemCollection = [];
    private readonly ICollectionView _hintableTasks;
    
    public ObservableCollection<HintModel> ItemCollection => _itemCollection;
    public ICollectionView HintableTasks => _hintableTasks;

    public HintViewModel(ObservableCollection<LogicComponentModel> componentCollection)
    {
        // The view shows only components presented as Task or CustomTask; an item that is not a
        // LogicComponentModel counts as None and is hidden.
        var collectionView = new ListCollectionView(componentCollection)
        {
            Filter = item =>
            {
                var presType = (item as LogicComponentModel)?.PresentationType ?? PresentationType.None;
                return presType == PresentationType.Task || presType == PresentationType.CustomTask;
            }
        };
        _hintableTasks = collectionView;

        // Subscribing here ties this view model to the collection's lifetime, since the handler is
        // never detached.
        componentCollection.CollectionChanged += ComponentCollection_CollectionChanged;
    }

    private void ComponentCollection_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Only removals matter, because a removed task would otherwise stay referenced by a hint
        // and be saved under an id that no longer exists.
        if (e.Action == NotifyCollectionChangedAction.Remove && e.OldItems != null)
        {
            foreach (var item in e.OldItems)
            {
                foreach (var hint in _itemCollection.Where(h => h.RelatedTask == item))
                {
                    hint.RelatedTask = null;
                }
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private HintModel? _selectedItem;
    public HintModel? SelectedItem
    {
        get { return _selectedItem; }
        set
        {
            if (_selectedItem != value)
            {
                _selectedItem = value;
                NotifyPropertyChanged(nameof(SelectedItem));
            }
        }
    }

    public void SetRoom(RoomModel room)
    {
        var cfgHints = room.LogicConfiguration.Hints;
        foreach (var cfg in cfgHints)
        {
            // The lookup goes through the filtered view, so a stored id that names a missing or
            // non-task component leaves the hint with a null task.
            var relatedTask = _hintableTasks.Cast<LogicComponentModel>().Where(it => it.Id == cfg.RelatedTaskId).FirstOrDefault();
            // A blank or whitespace id in the configuration is replaced by a fresh HintN id so
            // every loaded hint has a usable id.
            _itemCollection.Add(new HintModel(string.IsNullOrWhiteSpace(cfg.Id) ? CreateId() : cfg.Id, cfg.TextList)
            {
                Name = cfg.Name,
                AudioFileName = cfg.AudioFileName,
                ImageFileName = cfg.ImageFileName,
                VideoFileName = cfg.VideoFileName,
                RelatedTask = relatedTask
            });
        }

        // An empty hint list leaves nothing selected.
        SelectedItem = _itemCollection.FirstOrDefault();
    }

    public void CloseRoom()
    {
        SelectedItem = null;
        _itemCollection.Clear();
    }

    /// <summary>
    /// Hints are saved in list order, and a hint without a task is written with a null task id.
    /// </summary>
    internal void SaveRoom(RoomModel currentRoom)
    {
        List<CfgHint> cfgHints = [];
        foreach(var item in _itemCollection)
        {
            cfgHints.Add(new()
            {
                Id = item.Id,
                Name = item.Name,
                TextList = item.TextList,
                AudioFileName = item.AudioFileName,
                ImageFileName = item.ImageFileName,
                VideoFileName = item.VideoFileName,
                RelatedTaskId = item.RelatedTask?.Id
            });
        }

        currentRoom.LogicConfiguration.Hints = cfgHints.ToArray();
    }

    public HintModel NewItem()
    {
        var newItem = new HintModel(CreateId(), []);
        _itemCollection.Add(newItem);
        SelectedItem = newItem;

        return newItem;
    }

    public void DeleteItem(HintModel item)
    {
        if (item == null)
            return;

        // The index is taken before removal so the neighbour at the same position can be selected;
        // with A, B and C, deleting selected C at index 2 gives Math.Min(2, 1) = 1, which selects
        // B.
        int index = _itemCollection.IndexOf(item);

        _itemCollection.Remove(item);

        if (SelectedItem == item)
        {
            SelectedItem = _itemCollection.Count == 0
                ? null
                : _itemCollection[Math.Min(index, _itemCollection.Count - 1)];
        }
    }

    /// <summary>
    /// Counts up from 1 to the first unused number; with Hint1 and Hint3 present it returns Hint2.
    /// </summary>
    private string CreateId()
    {
        int i = 1;
        while (_itemCollection.Any(item => item.Id == $"Hint{i}"))
            ++i;

        return $"Hint{i}";
    }

    private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
