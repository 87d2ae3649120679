/*
 * Code-behind for the sensor properties panel, which edits the thresholds of the sensor selected
 * in the RoomDirector's sensor view model. The add, delete and marker-click handlers change the
 * sensor's Thresholds list or its current threshold through SensorModel. Each change ends with
 * CalculateAreas so the derived areas follow the thresholds. The threshold textbox accepts only
 * digit keystrokes and triggers the same recalculation whenever its text changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.ViewModels;

namespace Calvavio.ErcDesigner.UserControls.PropertiesViews;

/// <summary>
/// Interaction logic for SensorPropertiesView.xaml
/// </summary>
public partial class SensorPropertiesView
{
    public SensorPropertiesView()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// The as cast yields null when the selection is not a SensorModel, which turns every handler
    /// here into a no-op.
    /// </summary>
    private SensorModel? SelectedSensor => RoomDirector.Instance.SensorViewModel.SelectedItem as SensorModel;

    private void RenameObjectIdButton_Click(object sender, RoutedEventArgs e)
    {
        if (this.SelectedSensor != null)
        {
            RoomDirector.Instance.RenameObject(this.SelectedSensor);
        }
    }

    private void ClearAssignmentButton_Click(object sender, RoutedEventArgs e)
    {
        this.SelectedSensor?.DeviceChannel?.ClearObjectAssignment();
    }

    private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Only the last character of the composed text is checked. Typing "5" passes, while "a" is
        // blocked by marking the event handled.
        if (!char.IsDigit(e.Text, e.Text.Length - 1))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Clicking on a threshold marker selects that threshold, 
    /// i.e. updates the textbox and marker positions.
    /// </summary>
    private void ThresholdMarker_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only markers whose DataContext is a ThresholdModel react.
        if (sender is ThresholdMarker owner
            && owner.DataContext is ThresholdModel threshold)
        {
            // Update the textbox value and marker positions.
            this.SelectedSensor?.SelectThreshold(threshold);
        }
    }

    private void DeleteThresholdButton_Click(object sender, RoutedEventArgs e)
    {
        if (this.SelectedSensor?.CurrentThreshold == null)
        {
            return;
        }
        this.SelectedSensor.Thresholds.Remove(this.SelectedSensor.CurrentThreshold);
        // CurrentThreshold is cleared so it no longer points at the removed threshold. The areas
        // are then recomputed from the remaining thresholds.
        this.SelectedSensor.CurrentThreshold = null;
        this.SelectedSensor.CalculateAreas();
    }

    private void AddThresholdButton_Click(object sender, RoutedEventArgs e)
    {
        if (this.SelectedSensor == null)
        {
            return;
        }
        // A new threshold starts at 50 and becomes the selected threshold before the areas are
        // recalculated.
        var threshold = new ThresholdModel
        {
            Threshold = 50,
        };
        this.SelectedSensor.Thresholds.Add(threshold);
        this.SelectedSensor.SelectThreshold(threshold);
        this.SelectedSensor.CalculateAreas();
    }

    private void ThresholdValueTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // TextChanged can fire while InitializeComponent is still applying the XAML. The
        // IsInitialized check skips recalculation until the view is fully built.
        if (this.IsInitialized)
        {
            this.SelectedSensor?.CalculateAreas();
        }
    }
}
