/*
 * Acts on the external object currently selected in the RoomDirector's external-object view model,
 * not on this control's DataContext. It renames that object, clears its device channel assignment,
 * clears each of its four default scenes, and starts or stops a test. Each handler reads the
 * selection again and does nothing when the selection is absent or of another type.
 */
using Calvavio.ErcDesigner.DataModels;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls.PropertiesViews
{
  /// <summary>
  /// External Object Properties View zeigt die Eigenschaften an
  /// </summary>
  public partial class ExternalObjectPropertiesView : UserControl
  {
    public ExternalObjectPropertiesView()
    {
      InitializeComponent();
    }

    private ExternalObjectModel SelectedItem
    {
      // A selection that is not an ExternalObjectModel gives null, which every handler treats as
      // nothing selected.
      get { return RoomDirector.Instance.ExternalObjectViewModel.SelectedItem as ExternalObjectModel; }
    }


    private void RenameObjectIdButton_Click( object sender, RoutedEventArgs e )
    {
      if (SelectedItem is not null) RoomDirector.Instance.RenameObject(SelectedItem);
    }

    private void ClearAssignmentButton_Click(object sender, RoutedEventArgs e)
    {
      // Skips silently when there is no selection or it has no DeviceChannel.
      SelectedItem?.DeviceChannel?.ClearObjectAssignment();
    }

    private void ClearResetScene_Click(object sender, RoutedEventArgs e)
    {
      // Each scene's Clear writes Guid.Empty to its own id, and only for objects whose
      // HasSceneDefaults is true. The other three ids are left as they are.
      if (SelectedItem is { HasSceneDefaults: true } model)
      {
        model.ResetSceneId = Guid.Empty;
      }
    }

    private void ClearStartScene_Click(object sender, RoutedEventArgs e)
    {
      if (SelectedItem is { HasSceneDefaults: true } model)
      {
        model.StartSceneId = Guid.Empty;
      }
    }

    private void ClearWorkScene_Click(object sender, RoutedEventArgs e)
    {
      if (SelectedItem is { HasSceneDefaults: true } model)
      {
        model.WorkSceneId = Guid.Empty;
      }
    }

    private void ClearDemoScene_Click(object sender, RoutedEventArgs e)
    {
      if (SelectedItem is { HasSceneDefaults: true } model)
      {
        model.DemoSceneId = Guid.Empty;
      }
    }

    private async void StartButton_Click( object sender, RoutedEventArgs e )
    {
      // SelectedItem is read once for the check and again for the call. Both reads happen before
      // the first await, so they see the same selection.
      if ( SelectedItem is not null ) await SelectedItem.SendStartAsync();
    }

    private async void StopButton_Click( object sender, RoutedEventArgs e )
    {
      if ( SelectedItem is not null ) await SelectedItem.SendStopAsync();
    }
  }
}
