/*
 * Code-behind for the quick-control properties panel. Through a list box and a modal
 * EditConditionDialog, it adds, edits and deletes the conditions of the quick control selected in
 * the RoomDirector. Every dialog opened here gets the same ObjectPickerState, which lives as long
 * as the view, so picker state carries from one dialog to the next.
 */
using System.Windows;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.EditorDialogs;
using Calvavio.ErcDesigner.ViewModels;

namespace Calvavio.ErcDesigner.UserControls.PropertiesViews;

/// <summary>
/// Interaction logic for QuickControlPropertiesView.xaml
/// </summary>
public partial class QuickControlPropertiesView
{
    // Object picker state shared by the condition dialogs opened from this view.
    private readonly ObjectPickerState conditionPickerState = new();

    public QuickControlPropertiesView()
    {
        this.InitializeComponent();
    }

    private QuickControlModel? SelectedQuickControl => RoomDirector.Instance.QuickControlViewModel.SelectedItem;

    private void NewConditionButton_Click(object sender, RoutedEventArgs e)
    {
        // The condition is created before the dialog opens so the dialog's view model edits it
        // directly. It joins the quick control's list only when the dialog returns true, so
        // cancelling leaves the collection unchanged.
        var condition = new ConditionModel();
        var dialog = new EditConditionDialog(new EditConditionViewModel(condition, this.conditionPickerState))
        {
            Owner = Application.Current.MainWindow,
        };
        if (dialog.ShowDialog() == true)
        {
            this.SelectedQuickControl?.Conditions.Add(condition);
            // The just-added condition is selected in the list box.
            this.conditionsListBox.SelectedItem = condition;
        }
    }

    private void EditConditionButton_Click(object sender, RoutedEventArgs e)
    {
        // Edit and Delete do nothing unless the list box's selection is a ConditionModel.
        if (this.conditionsListBox.SelectedItem is not ConditionModel condition)
        {
            return;
        }
        var dialog = new EditConditionDialog(new EditConditionViewModel(condition, this.conditionPickerState))
        {
            Owner = Application.Current.MainWindow,
        };
        // The dialog result is not checked. The condition keeps whatever EditConditionViewModel
        // wrote to it.
        dialog.ShowDialog();
    }

    private void DeleteConditionButton_Click(object sender, RoutedEventArgs e)
    {
        if (this.conditionsListBox.SelectedItem is not ConditionModel condition)
        {
            return;
        }
        this.SelectedQuickControl?.Conditions.Remove(condition);
        this.conditionsListBox.SelectedItem = null;
    }
}
