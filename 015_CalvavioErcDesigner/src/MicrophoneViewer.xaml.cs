/*
 * Code-behind for the microphone editor: it hands button clicks and visibility changes to the
 * MicrophoneViewModel of the RoomDirector found in DataContext, and makes the open-delay text box
 * commit its binding when it loses focus.
 */
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;
using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner;

public partial class MicrophoneViewer : UserControl
{
    public MicrophoneViewer()
    {
        InitializeComponent();
        // Attached after InitializeComponent, because the named text box exists only once the XAML
        // has loaded.
        NumericTextInput.Attach(microphoneOpenDelay);
    }

    /// <summary>
    /// Null whenever DataContext is not a RoomDirector; only VisibilityChanged checks for that, and
    /// the click handlers assume it is set.
    /// </summary>
    private RoomDirector Director => DataContext as RoomDirector;

    private void VisibilityChanged(object sender, 
                                  DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible)
        {
            // Runs each time the view becomes visible, not when it is hidden.
            Director?.MicrophoneViewModel.RefreshChoices();                        
        }
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        Director.MicrophoneViewModel.Add();
        // Scrolls to whatever SelectedItem is after Add returns.
        destinationsGrid.ScrollIntoView(Director.MicrophoneViewModel.SelectedItem);
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        Director.MicrophoneViewModel.Delete();
    }

    private void ClearStartSound_Click(object sender, RoutedEventArgs e)
    {
        Director.MicrophoneViewModel.StartSoundFile = null;        
    }

    private void MicrophoneOpenDelay_LostFocus(object sender, RoutedEventArgs e)
    {
        var binding = microphoneOpenDelay.GetBindingExpression(TextBox.TextProperty);
        // Pushes the typed text into the source, then reads it back, so the box shows the value
        // the source holds after the write; if there is no binding, nothing happens.
        binding?.UpdateSource();
        binding?.UpdateTarget();
    }
}
