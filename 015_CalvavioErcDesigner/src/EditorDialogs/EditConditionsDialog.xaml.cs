/*
 * Edits an observable list of ConditionModel in place, either an event's Conditions or a logic
 * component's SolvedConditions, and shows it in conditionsListBox. Both public constructors chain
 * to the private one, which stores the list and builds the UI before their own bodies run. Adding,
 * editing and deleting are gated by CanEdit and open a modal EditConditionDialog for one condition
 * at a time. In component mode each change reports the old and new ObjectId to
 * UpdateObjectsToMonitor.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.ViewModels;

namespace Calvavio.ErcDesigner.EditorDialogs
{
    public partial class EditConditionsDialog
    {
        private readonly ObservableCollection<ConditionModel> _conditions;
        private readonly LogicComponentModel? _solvedComponent;

        public EditConditionsDialog(EventModel conditionEvent)
            : this(conditionEvent.Conditions)
        {
            Header = "Edit conditional effect";
        }

        public EditConditionsDialog(LogicComponentModel component)
            : this(component.SolvedConditions)
        {
            _solvedComponent = component;
            // holdTimePanel already exists here because the chained constructor ran
            // InitializeComponent first; the panel is shown only in component mode.
            holdTimePanel.DataContext = component;
            holdTimePanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// One picker state is shared by every condition editor opened from this dialog.
        /// </summary>
        private readonly ObjectPickerState _pickerState = new();

        private EditConditionsDialog(ObservableCollection<ConditionModel> conditions)
        {
            _conditions = conditions;
            InitializeComponent();
            conditionsListBox.ItemsSource = _conditions;
        }

        /// <summary>
        /// In event mode only the global LogicEditEnabled flag counts; a component must also be an
        /// interactive task with neither manual completion nor a custom script.
        /// </summary>
        private bool CanEdit => RoomDirector.Instance.LogicEditEnabled &&
            (_solvedComponent is null ||
             (_solvedComponent.IsInteractiveTask && !_solvedComponent.ManualCompletion && !_solvedComponent.UseCustomScript));

        private void Conditions_Loaded(object sender, RoutedEventArgs args)
        {
            if (conditionsListBox.HasItems && conditionsListBox.SelectedItem == null)
                conditionsListBox.SelectedIndex = 0;
        }

        private void NewCondition_Click(object sender, RoutedEventArgs args)
        {
            if (!CanEdit) return;

            var condition = new ConditionModel();
            if (ShowEditor(condition))
            {
                _conditions.Add(condition);
                conditionsListBox.SelectedItem = condition;
                _solvedComponent?.UpdateObjectsToMonitor(null, condition.ObjectId);
            }
        }

        private void EditCondition_Click(object sender, RoutedEventArgs args)
        {
            if (!CanEdit) return;
            if (conditionsListBox.SelectedItem is not ConditionModel condition) return;

            // Captured before the editor runs so the component receives the id from before and
            // after the edit; a cancelled editor reports nothing.
            string previousObjectId = condition.ObjectId;
            if (ShowEditor(condition))
            {
                _solvedComponent?.UpdateObjectsToMonitor(previousObjectId, condition.ObjectId);
            }
        }

        private void DeleteCondition_Click(object sender, RoutedEventArgs args)
        {
            if (!CanEdit) return;

            if (conditionsListBox.SelectedItem is ConditionModel condition &&
                _conditions.Remove(condition))
            {
                // A removed condition is reported with string.Empty as its new id; nothing is
                // reported when Remove finds no match.
                _solvedComponent?.UpdateObjectsToMonitor(condition.ObjectId, string.Empty);
            }
        }

        private bool ShowEditor(ConditionModel condition)
        {
            // The owner falls back to the application's main window when this dialog has no
            // hosting Window, and a null ShowDialog result counts as cancelled.
            var dialog = new EditConditionDialog(new EditConditionViewModel(condition, _pickerState))
            {
                Owner = Window.GetWindow(this) ?? Application.Current?.MainWindow
            };
            return dialog.ShowDialog() ?? false;
        }

        private void Close_Click(object sender, RoutedEventArgs args) => Close();
    }
}
