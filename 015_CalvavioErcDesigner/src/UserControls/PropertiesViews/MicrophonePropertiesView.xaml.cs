/*
 * Code-behind for the microphone properties panel. Its one handler keeps the audio player channel
 * combo box showing the selected routing's channel whenever the box's list of choices is rebound.
 * It reaches the routing through the combo box's DataContext, which must be a RoomDirector, and
 * matches choices by Id.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.ViewModels;
using Telerik.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls.PropertiesViews;

/// <summary>
/// Interaction logic for MicrophonePropertiesView.xaml
/// </summary>
public partial class MicrophonePropertiesView : UserControl
{
    public MicrophonePropertiesView()
    {
        this.InitializeComponent();
    }

    private void AudioPlayerChannelChoicesUpdated(object sender, DataTransferEventArgs e)
    {
        var comboBox = (RadComboBox) sender;
        // Only ItemsSource transfers are handled. Nothing happens if the DataContext is not a
        // RoomDirector or no routing is selected.
        if (e.Property == ItemsControl.ItemsSourceProperty
            && (comboBox.DataContext as RoomDirector)?.MicrophoneViewModel is { } viewModel
            && viewModel.SelectedItem is { } routing)
        {
            // Restore selection after new choices are loaded.
            var utcChoice = comboBox.Items.OfType<MicrophoneViewModel.Choice>()
                .FirstOrDefault(item => item.Id == routing.AudioPlayerChannel);
            // When no choice has a matching Id, FirstOrDefault yields null and the selection is
            // cleared. SetCurrentValue leaves any binding on SelectedItem in place instead of
            // overwriting it with a local value.
            comboBox.SetCurrentValue(Selector.SelectedItemProperty, utcChoice);
        }
    }
}
