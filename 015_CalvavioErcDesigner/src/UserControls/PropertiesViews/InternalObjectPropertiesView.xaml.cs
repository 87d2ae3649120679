/*
 * Handles the internal object panel's rename and test-command buttons, each acting on the internal
 * object selected in the room director at click time.
 */
using System.Windows;
using System.Windows.Controls;
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.UserControls.PropertiesViews
{
  public partial class InternalObjectPropertiesView : UserControl
  {
    /// <summary>
    /// The as cast gives null for any other selection type, so both buttons then do nothing.
    /// </summary>
    private InternalObjectModel SelectedItem => RoomDirector.Instance.InternalObjectViewModel.SelectedItem as InternalObjectModel;

    public InternalObjectPropertiesView()
    {
      InitializeComponent();
    }

    private void RenameObjectIdButton_Click(object sender, RoutedEventArgs e)
    {
      if (SelectedItem != null)
      {
        RoomDirector.Instance.RenameObject(SelectedItem);
      }
    }

    private async void SetValueButton_Click(object sender, RoutedEventArgs e)
    {
      if (SelectedItem != null)
      {
        await SelectedItem.SendTestCommandAsync();
      }
    }
  }
}
