/*
 * Edits the thresholds of the sensor selected in the sensor view model and handles its rename and
 * clear-assignment buttons. Each change to the threshold list or to a threshold value is followed
 * by CalculateAreas so the derived areas follow the thresholds.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Calvavio.ErcDesigner.UserControls.PropertiesViews;

/// <summary>
/// Interaction logic for SensorPropertiesView.xaml
/// </summary>
public partial class SensorPropertiesView : UserControl
{
    public SensorPropertiesView()
    {
        InitializeComponent();
    }
    /// <summary>
    /// This is null when nothing is selected or the selection is not a SensorModel, and then the
    /// handlers below do nothing.
    /// </summary>
    private DataModels.SensorModel? SelectedSensor => RoomDirector.Instance.SensorViewModel.SelectedItem as DataModels.SensorModel;
    private void RenameObjectIdButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedSensor != null)
        {
            RoomDirector.Instance.RenameObject(SelectedSensor);
        }
    }

    private void ClearAssignmentButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedSensor?.DeviceChannel?.ClearObjectAssignment();
    }

    private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Only the last character of the composed text is checked; marking the event handled stops
        // a non-digit from being inserted.
        if (!char.IsDigit(e.Text, e.Text.Length - 1)) e.Handled = true;
    }

    private void ThresholdMarker_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is ThresholdMarker { DataContext: DataModels.ThresholdModel threshold })
            SelectedSensor?.SelectThreshold(threshold);
    }

    private void DeleteThresholdButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedSensor?.CurrentThreshold == null) return;

        SelectedSensor.Thresholds.Remove(SelectedSensor.CurrentThreshold);
        // It is cleared so that CurrentThreshold never points at a removed threshold.
        SelectedSensor.CurrentThreshold = null;
        SelectedSensor.CalculateAreas();
    }

    private void AddThresholdButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedSensor == null) return;
        var threshold = new DataModels.ThresholdModel { Threshold = 50 };
        SelectedSensor.Thresholds.Add(threshold);
        SelectedSensor.SelectThreshold(threshold);
        SelectedSensor.CalculateAreas();
    }

    private void ThresholdValueTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Recalculation is skipped until the control is initialized, since InitializeComponent may
        // raise TextChanged while loading the XAML.
        if (IsInitialized) SelectedSensor?.CalculateAreas();
    }

}
