/*
 * Keeps the room's hints and the current selection for binding, plus a filtered live view of the
 * logic components a hint may name as its related task. SetRoom reads hints from the logic
 * configuration and resolves each related task through that view, so the components must already
 * be in the shared collection when it runs. When a component is removed, any hint that pointed to
 * it loses that link. SaveRoom writes back only the fields that apply to each hint type. The
 * scene-controller methods let callers find, clear or rename controller references held in hints.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
namespace Calvavio.ErcDesigner.ViewModels
{
    public class HintViewModel : INotifyPropertyChanged
    {
        private readonly ObservableCollection<HintModel> _itemCollection = [];
        private readonly ICollectionView _hintableTasks;
        public ObservableCollection<HintModel> ItemCollection { get { return _itemCollection; } }
        public ICollectionView HintableTasks { get { return _hintableTasks; } }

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

        public HintViewModel(ObservableCollection<LogicComponentModel> componentCollection)
        {
            // The view wraps the shared component collection, so tasks added or removed elsewhere
            // show up here; only puzzles pass the filter, as the Game Host lists the hints of the
            // active puzzles.
            _hintableTasks = new ListCollectionView(componentCollection)
            {
                Filter = item => (item as LogicComponentModel)?.PresentationType is PresentationType.Puzzle
            };
            componentCollection.CollectionChanged += ComponentCollection_CollectionChanged;
        }

        private void ComponentCollection_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Remove actions are handled, and the match is by reference.
            if (e.Action == NotifyCollectionChangedAction.Remove && e.OldItems is not null)
            {
                foreach (var item in e.OldItems)
                {
                    // If the component being removed is the RelatedTask of any hints, set the RelatedTask to null
                    foreach (var h in _itemCollection.Where(h => h.RelatedTask == item))
                        h.RelatedTask = null;
                }
            }
        }

        public void SetRoom(RoomModel room)
        {
            foreach (Calvavio.ErcBasics.Config.CfgHint cfg in room.LogicConfiguration.Hints)
            {
                // A related task id that matches no hintable task, or only a component of another
                // presentation type, leaves RelatedTask null.
                LogicComponentModel? relatedTask = _hintableTasks.Cast<LogicComponentModel>().Where(it => it.Id == cfg.RelatedTaskId).FirstOrDefault();
                var type = cfg.GetEffectiveType();
                // A hint saved without an id gets the next free HintN id.
                var hint = new HintModel(string.IsNullOrWhiteSpace(cfg.Id) ? CreateId() : cfg.Id, cfg.TextList)
                {
                    Name = cfg.Name,
                    Type = type,
                    HasLegacyPlayerText = type == HintType.Media && cfg.TextList?.Any(text => !string.IsNullOrWhiteSpace(text)) == true,
                    Explanation = cfg.Explanation,
                    AudioFileName = cfg.AudioFileName,
                    ImageFileName = cfg.ImageFileName,
                    VideoFileName = cfg.VideoFileName,
                    RelatedTask = relatedTask
                };
                foreach (var scene in cfg.LightScenes ?? Array.Empty<Calvavio.ErcBasics.Config.CfgHintScene>())
                {
                    if (scene is not null && !string.IsNullOrWhiteSpace(scene.ControllerId))
                    {
                        hint.SetScene(scene.ControllerId, scene.SceneId);
                    }
                }
                _itemCollection.Add(hint);
            }
            // The first loaded hint becomes selected, or null when the room has no hints.
            SelectedItem = _itemCollection.FirstOrDefault();
        }

        public void CloseRoom()
        {
            // Selection is cleared first, so SelectedItem never points at a hint that has left the
            // list.
            SelectedItem = null;
            _itemCollection.Clear();
        }

        internal void SaveRoom(RoomModel currentRoom)
        {
            var hints = new List<Calvavio.ErcBasics.Config.CfgHint>();
            foreach (var item in _itemCollection)
            {
                // Fields are saved only where they apply to the hint type: the text list when
                // ShowPlayerText is set, media for Media, the explanation for Light and
                // Media, and scenes for Light. All other fields are written as null.
                hints.Add(new Calvavio.ErcBasics.Config.CfgHint
                {
                    Id = item.Id,
                    Name = item.Name,
                    Type = item.Type,
                    TextList = item.ShowPlayerText ? item.TextList : null,
                    AudioFileName = item.Type == HintType.Media ? item.AudioFileName : null,
                    ImageFileName = item.Type == HintType.Media ? item.ImageFileName : null,
                    VideoFileName = item.Type == HintType.Media ? item.VideoFileName : null,
                    Explanation = item.Type is HintType.Light or HintType.Media ? item.Explanation : null,
                    LightScenes = item.Type == HintType.Light ? item.GetLightScenes() : null,
                    RelatedTaskId = item.RelatedTask?.Id
                });
            }
            currentRoom.LogicConfiguration.Hints = hints.ToArray();
        }

        /// <summary>
        /// Only light hints count, because only they save their scenes.
        /// </summary>
        internal bool ReferencesScene(Guid sceneId) =>
            _itemCollection.Any(hint => hint.Type == HintType.Light &&
                hint.GetLightScenes().Any(scene => scene.SceneId == sceneId));

        internal void FindSceneControllerReferences(string controllerId, List<string> references)
        {
            foreach (var hint in _itemCollection.Where(hint =>
                hint.Type == HintType.Light && hint.GetScene(controllerId) != Guid.Empty))
                references.Add("Light hint: " + (hint.Name ?? hint.Id));
        }

        /// <summary>
        /// Clears the controller's scene in every hint, light or not.
        /// </summary>
        internal void DeleteSceneControllerReferences(string controllerId)
        {
            foreach (var hint in _itemCollection)
                hint.SetScene(controllerId, Guid.Empty);
        }

        internal void RenameSceneController(string oldId, string newId)
        {
            foreach (var hint in _itemCollection)
            {
                var sceneId = hint.GetScene(oldId);
                if (sceneId != Guid.Empty)
                {
                    // Clearing the old key before setting the new one keeps the scene when oldId
                    // equals newId; the reverse order would erase it.
                    hint.SetScene(oldId, Guid.Empty);
                    hint.SetScene(newId, sceneId);
                }
            }
        }

        public HintModel NewItem()
        {
            var newItem = new HintModel(CreateId(), Array.Empty<string>());
            _itemCollection.Add(newItem);
            SelectedItem = newItem;
            return newItem;
        }

        public void DeleteItem(HintModel item)
        {
            if (item is null) return;
            // Selection moves to the hint that now sits at the deleted index, or to the new last
            // hint. Example: with three hints, deleting the selected last one at index 2 gives
            // Math.Min(2, 1) = 1.
            var deletedIndex = _itemCollection.IndexOf(item);
            _itemCollection.Remove(item);
            if (SelectedItem == item)
                SelectedItem = _itemCollection.Count == 0 ? null : _itemCollection[Math.Min(deletedIndex, _itemCollection.Count - 1)];
        }

        /// <summary>
        /// Returns the lowest unused HintN, compared case-sensitively; with Hint1 and Hint3 present
        /// it returns Hint2.
        /// </summary>
        private string CreateId()
        {
            var index = 1;
            while (_itemCollection.Any(item => item.Id == $"Hint{index}")) index++;
            return $"Hint{index}";
        }
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "") =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
