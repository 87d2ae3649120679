/*
 * Lets the user manage the conditions of the event held by the given view model. New conditions
 * are edited in a child dialog and added only if it returns true, while existing ones are edited
 * in place. Deleting removes the selected condition. One picker state is shared by every condition
 * dialog opened from here.
 */
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.ViewModels;
using System.Windows;
using Telerik.Windows.Controls;

namespace Calvavio.ErcDesigner.EditorDialogs;

public partial class EditEventConditionsDialog : RadWindow
{
    private readonly EventViewModel _model;
    /// <summary>
    /// Created once per dialog and passed to each EditConditionViewModel, so picker state carries
    /// over between condition edits.
    /// </summary>
    private readonly ObjectPickerState _conditionPickerState = new();

    public EditEventConditionsDialog(EventViewModel model)
    {
        _model = model;
        InitializeComponent();
        DataContext = _model;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void NewConditionButton_Click(object sender, RoutedEventArgs e)
    {
        var newCondition = new ConditionModel();
        var viewModel = new EditConditionViewModel(newCondition, _conditionPickerState);
        var dialog = new EditConditionDialog(viewModel)
        {
            Owner = Application.Current.MainWindow
        };

        if (dialog.ShowDialog() == true)
        {
            // A new condition joins the list only after a confirmed dialog; on cancel it is
            // dropped.
            _model.EventModel.Conditions.Add(newCondition);
            conditionsListBox.SelectedItem = newCondition;
        }
    }

    private void EditConditionButton_Click(object sender, RoutedEventArgs e)
    {
        if (conditionsListBox.SelectedItem is ConditionModel selectedCondition)
        {
            var viewModel = new EditConditionViewModel(selectedCondition, _conditionPickerState);
            var dialog = new EditConditionDialog(viewModel)
            {
                Owner = Application.Current.MainWindow
            };

            // The dialog result is ignored, and this method neither adds nor restores anything
            // afterward.
            dialog.ShowDialog();
        }
    }

    private void DeleteConditionButton_Click(object sender, RoutedEventArgs e)
    {
        if (conditionsListBox.SelectedItem is ConditionModel selectedCondition)
        {
            _model.EventModel.Conditions.Remove(selectedCondition);
        }
        conditionsListBox.SelectedItem = null;
    }

    private void ConditionsListBox_Loaded(object sender, RoutedEventArgs e)
    {
        // Preselects the first condition when the list starts non-empty.
        if (conditionsListBox.Items.Count > 0)
        {
            conditionsListBox.SelectedIndex = 0;
        }
    }
}
