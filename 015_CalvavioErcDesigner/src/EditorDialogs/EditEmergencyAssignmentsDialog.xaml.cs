/*
 * Lets the user move objects from a candidate set into a list of assigned object IDs. Objects can
 * be added with a button, by activating an item in the picker, or by dragging from the picker onto
 * the assigned list. The picker is fed a deferred filter over the candidates, and it is rebuilt
 * after every add or remove so it leaves out IDs that are already assigned. The assigned list
 * holds plain ID strings. Only OK copies that list into AcceptedIds; closing any other way leaves
 * it null.
 */
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.UserControls;
using Calvavio.ErcDesigner.ViewModels;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace Calvavio.ErcDesigner.EditorDialogs
{
    /// <summary>
    /// Dialog for editing the objects assigned for emergencies.
    /// </summary>
    public partial class EditEmergencyAssignmentsDialog : Telerik.Windows.Controls.RadWindow
    {
        /// <summary>
        /// The set of allowed objects; CanAdd rejects anything outside it, so a foreign object that
        /// is selected or dropped is ignored.
        /// </summary>
        private readonly HashSet<ObjectModel> _candidates;

        public ObjectPickerViewModel Picker
        {
            get;
        }

        public ObservableCollection<string> AssignedIds
        {
            get;
        }

        /// <summary>
        /// Gets the accepted assignments after OK.
        /// </summary>
        internal string[] AcceptedIds
        {
            get;
            private set;
        }

        internal EditEmergencyAssignmentsDialog(
            string title,
            string itemLabel,
            RoomOverviewViewModel overview,
            IEnumerable<ObjectModel> candidates,
            IEnumerable<string> assignedIds)
        {
            _candidates = candidates.ToHashSet();
            // AssignedIds must be filled before the picker is created, because the picker's
            // candidate filter reads it through CanAdd.
            AssignedIds = new ObservableCollection<string>(assignedIds);
            // Where is deferred, so each enumeration of the candidates runs CanAdd against the
            // current AssignedIds.
            Picker = new ObjectPickerViewModel(
                _candidates.Where(CanAdd),
                overview,
                new ObjectPickerState
                {
                    Mode = ObjectPickerMode.Search
                },
                null,
                true);
            InitializeComponent();
            Header = title;
            availableTitle.Content = $"Available {itemLabel}";
            assignedTitle.Content = $"Assigned {itemLabel}";
            DataContext = this;
        }

        private bool CanAdd(ObjectModel item)
        {
            // The comparison ignores case, so an assigned ID "Lamp1" also blocks an object whose
            // ID is "LAMP1".
            return _candidates.Contains(item) &&
                !AssignedIds.Contains(
                    item.Id,
                    StringComparer.OrdinalIgnoreCase);
        }

        internal void AddItem(ObjectModel item)
        {
            if (!CanAdd(item))
            {
                return;
            }

            // After adding, the picker is rebuilt so the new ID drops out of the available side.
            AssignedIds.Add(item.Id);
            Picker.RebuildCandidates();
        }

        private void Add_Click(
            object sender,
            RoutedEventArgs e)
        {
            AddItem(Picker.SelectedObject);
        }

        private void ItemActivated(
            object sender,
            ObjectPickerObjectEventArgs e)
        {
            AddItem(e.Item);
        }

        private void Remove_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (assignedList.SelectedItem is string selectedId &&
                AssignedIds.Remove(selectedId))
            {
                Picker.RebuildCandidates();
            }
        }

        internal ObjectModel GetDropItem(IDataObject data)
        {
            // Accepts only a drag payload started by this dialog's own picker, and only for an
            // object that could still be added; anything else yields null.
            return data.GetData(typeof(TimelineObjectDrag))
                is TimelineObjectDrag drag &&
                ReferenceEquals(drag.Owner, Picker) &&
                CanAdd(drag.Item)
                    ? drag.Item
                    : null;
        }

        private void Assigned_DragOver(
            object sender,
            DragEventArgs e)
        {
            e.Effects = GetDropItem(e.Data) != null
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            e.Handled = true;
        }

        private void Assigned_Drop(
            object sender,
            DragEventArgs e)
        {
            if (GetDropItem(e.Data) is not { } item)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            AddItem(item);
            // GetDropItem already passed CanAdd, so AddItem has added the ID and it can be
            // selected at once.
            assignedList.SelectedItem = item.Id;
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }

        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            AcceptedIds = AssignedIds.ToArray();
            Close();
        }

        private void Cancel_Click(
            object sender,
            RoutedEventArgs e)
        {
            Close();
        }
    }
}
