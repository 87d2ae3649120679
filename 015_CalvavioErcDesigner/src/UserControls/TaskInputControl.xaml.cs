/*
 * Routes button and combo box events to the ObjectControlModel in DataContext. The momentary state
 * is held on while the button is pressed and released on mouse up. A set button sends the
 * simulated value, and a clear button empties the RFID token selection.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ComboBox = Telerik.Windows.Controls.RadComboBox;
using Calvavio.ErcDesigner.DataModels;
using UserControl = System.Windows.Controls.UserControl;

namespace Calvavio.ErcDesigner.UserControls;

/// <summary>
/// Interaction logic for TaskInputControl.xaml
/// </summary>
public partial class TaskInputControl : UserControl
{
    private ObjectControlModel? Model => DataContext as ObjectControlModel;
    public TaskInputControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Preview events fire before the button handles the press, so the momentary state follows the
    /// mouse button itself.
    /// </summary>
    private async void MomentaryButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (Model != null)
        {
            await Model.SetMomentaryAsync(true);
        }
    }

    private async void MomentaryButton_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (Model != null)
        {
            await Model.SetMomentaryAsync(false);
        }
    }

    private void ClearRfidButton_Click(object sender, RoutedEventArgs e)
    {
        rfidTokenComboBox.SelectedItem = null;
    }

    private async void SetStateValueButton_Click(object sender, RoutedEventArgs e)
    {
        await Model!.SendSimulatedValueAsync();
    }
}
