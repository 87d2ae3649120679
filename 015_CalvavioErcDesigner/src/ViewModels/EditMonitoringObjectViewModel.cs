/*
 * Splits the room's objects that have an interaction state into two lists for a logic component:
 * selected objects, which it monitors or names in a solved condition, and remaining non-group
 * candidates. ObjectPicker is built over the candidate collection, so Add and Remove move an
 * object between the two lists and then rebuild the picker's candidates. SelectedObjectsView shows
 * the selected list sorted by Id.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;


namespace Calvavio.ErcDesigner.ViewModels
{
    internal class EditMonitoringObjectViewModel
    {
        private readonly LogicComponentModel _logicComponent;
        private readonly ObservableCollection<ObjectModel> _selectedObjects;
        private readonly ObservableCollection<ObjectModel> _objectCollection;

        public ObservableCollection<ObjectModel> ObjectCollection => _objectCollection;
        public ObservableCollection<ObjectModel> SelectedObjectIds => _selectedObjects;

        public ObjectPickerViewModel ObjectPicker { get; }

        public ICollectionView SelectedObjectsView { get; }

        public EditMonitoringObjectViewModel(LogicComponentModel logicComponent, ObjectPickerState? pickerState = null)
        {
            _logicComponent = logicComponent;

            var routableObjects = RoomDirector.Instance.ObjectCollection
                .Where(obj => obj.HasInteractionState)
                .ToArray();

            _selectedObjects = [];
            // Selected objects may include groups, while the candidate list below excludes groups
            // and anything already selected.
            _selectedObjects.AddRange(routableObjects.Where(obj =>
                logicComponent.ObjectsToMonitor.Contains(obj.Id) ||
                logicComponent.SolvedConditions.Any(sc => sc.ObjectId == obj.Id)));

            _objectCollection = [];
            _objectCollection.AddRange(routableObjects.Where(obj => 
                obj.ResourceType != ResourceType.Group && 
                !_selectedObjects.Any(x => obj.Id == x.Id)));

            ObjectPicker = new ObjectPickerViewModel(
                _objectCollection,
                RoomDirector.Instance.RoomOverviewViewModel,
                pickerState ?? new ObjectPickerState(),
                null,
                true);

            SelectedObjectsView = new ListCollectionView(_selectedObjects);
            SelectedObjectsView.SortDescriptions.Add(new SortDescription(nameof(ObjectModel.Id), ListSortDirection.Ascending));
        }

        public void Add(ObjectModel objectModel)
        {
            // Ignores null and objects that are not current candidates, so one object cannot be
            // selected twice.
            if (objectModel == null || !ObjectCollection.Contains(objectModel)) return;
            SelectedObjectIds.Add(objectModel);
            ObjectCollection.Remove(objectModel);
            ObjectPicker.RebuildCandidates();
        }

        public void Remove(ObjectModel objectModel)
        {
            // Asks for confirmation only when the object appears in a solved condition; on Cancel
            // nothing changes. Groups are not put back among the candidates, matching how the
            // candidate list was built.
            if (!_logicComponent.SolvedConditions.Any(sc => sc.ObjectId == objectModel.Id) || RadMessageBox.Show("This object is part of the solved condition, you sure you want to remove it?", System.Windows.MessageBoxButton.OKCancel) == System.Windows.MessageBoxResult.OK)
            {
                if (objectModel.ResourceType != ResourceType.Group)
                    ObjectCollection.Add(objectModel);
                SelectedObjectIds.Remove(objectModel);
                ObjectPicker.RebuildCandidates();
            }
        }
    }
}
