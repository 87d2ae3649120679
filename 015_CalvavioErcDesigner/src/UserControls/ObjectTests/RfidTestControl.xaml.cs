/*
 * Opens the RFID tag library with the bound reader's raw value when Add Tag is clicked. It does so
 * only if the reader allows adding to the library and logic editing is enabled.
 */
using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls.ObjectTests;

/// <summary>
/// Interaction logic for RfidTestControl.xaml
/// </summary>
public partial class RfidTestControl : UserControl
{
    public RfidTestControl()
    {
        InitializeComponent();
    }

    private void AddTag_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is DataModels.RfidModel reader && reader.CanAddToLib
            && RoomDirector.Instance.LogicEditEnabled)
        {
            RfidTagLibraryControl.RequestOpen(this, reader.RawValue);
        }
    }
}
