/*
 * Lets a select-all check box set IsSimulated on every input status of the LogicComponentModel in
 * DataContext. Nothing happens when the DataContext is of another type.
 */
using System.Windows;
using System.Windows.Controls;
using Calvavio.ErcDesigner.DataModels;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using UserControl = System.Windows.Controls.UserControl;

namespace Calvavio.ErcDesigner.UserControls;

/// <summary>
/// Interaction logic for TaskControlPanel.xaml
/// </summary>
public partial class TaskControlPanel : UserControl
{
    private LogicComponentModel? Model  => DataContext as LogicComponentModel;
    public TaskControlPanel()
    {
        InitializeComponent();
    }

    private void SelectAllCheckBox_Click(object sender, RoutedEventArgs e)
    {
        var checkBox = (CheckBox)sender;
        if (Model != null)
        {
            foreach (var control in Model.TaskModel.InputStatusList)
            {
                // An indeterminate check box, whose IsChecked is null, counts as unchecked, so
                // every input is set to false.
                control.IsSimulated = checkBox.IsChecked ?? false;
            }
        }
    }
}
