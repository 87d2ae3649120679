using System.Linq;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.EditorDialogs;
using Calvavio.ErcDesigner.ViewModels;
using Telerik.Windows.Controls;

namespace Calvavio.ErcDesigner.Services;

/// <summary>
/// Shared entry points for object creation and deletion that can be invoked from the room editor,
/// the warning list, and the room hierarchy list.
/// </summary>
internal static class ObjectManagement
{
    /// <summary>
    /// Shows the new-object dialog (optionally preset to a specific group, subgroup, channel or object type)
    /// and returns the created object, or <c>null</c> when the dialog was cancelled or creation is not possible.
    /// </summary>
    internal static ObjectModel ShowNew(System.Windows.FrameworkElement owner, ResourceType? type = null, RoomOrganizationNodeModel group = null,
        RoomOrganizationNodeModel subgroup = null, DeviceChannelModel channel = null, bool dmxGroupOnly = false,
        ResourceType? initialType = null)
    {
        var director = (owner.DataContext as RoomDirector) ?? RoomDirector.Instance;
        if (director.CurrentRoom == null || !director.ResourceEditEnabled || !director.ProjectContentEditingEnabled)
            return null;

        var model = new CreateObjectViewModel(director, type, group, subgroup, channel, dmxGroupOnly);
        if (initialType.HasValue && model.CanChooseType)
        {
            model.SelectedType = model.Types.FirstOrDefault(t => t.Value == initialType.Value);
        }

        var dlg = new CreateObjectDialog(model)
        {
            Owner = System.Windows.Window.GetWindow(owner) ?? System.Windows.Application.Current?.MainWindow
        };
        return dlg.ShowDialog() != true ? null : dlg.CreatedObject;
    }

    /// <summary>
    /// Determines whether the given object may be deleted, ignoring the user confirmation prompt.
    /// </summary>
    internal static bool CanDelete(RoomDirector director, ObjectModel item)
    {
        var deletableType = item is InputModel or OutputModel or LightModel or ControlObjectModel or RfidModel or SensorModel
            or TextInputModel or ExternalObjectModel or InternalObjectModel;
        return deletableType && director.CurrentRoom != null && director.ResourceEditEnabled
            && director.ProjectContentEditingEnabled && director.OrganizationTracker.Items.Contains(item);
    }

    /// <summary>
    /// Deletes the given object (after obtaining user confirmation) together with all references to it.
    /// Returns <c>true</c> when the object was deleted.
    /// </summary>
    internal static bool Delete(RoomDirector director, ObjectModel item, System.Func<string, bool> confirm = null)
    {
        var room = director.CurrentRoom;
        if (!CanDelete(director, item) || !(confirm ?? director.IsObjectAllowedToDelete)(item.Id))
            return false;
        if (!ReferenceEquals(director.CurrentRoom, room) || !CanDelete(director, item))
            return false;

        // Remove all references of the item before removing the item itself.
        director.DeleteObjectReferences(item.Id);

        switch (item)
        {
            case DmxGroupModel group:
                director.DmxGroupViewModel.DeleteItem(group);
                break;
            case InputModel inputModel:
                director.InputViewModel.DeleteItem(inputModel);
                break;
            case OutputModel outputModel:
                director.OutputViewModel.DeleteItem(outputModel);
                break;
            case LightModel lightModel:
                director.LightViewModel.DeleteItem(lightModel);
                break;
            case ControlObjectModel controlObjectModel:
                director.ControlObjectViewModel.DeleteItem(controlObjectModel);
                break;
            case RfidModel rfidModel:
                director.RfidViewModel.DeleteItem(rfidModel);
                break;
            case SensorModel sensorModel:
                director.SensorViewModel.DeleteItem(sensorModel);
                break;
            case TextInputModel textInputModel:
                director.TextInputViewModel.DeleteItem(textInputModel);
                break;
            case ExternalObjectModel externalObjectModel:
                director.ExternalObjectViewModel.DeleteItem(externalObjectModel);
                break;
            case InternalObjectModel internalObjectModel:
                director.InternalObjectViewModel.DeleteItem(internalObjectModel);
                break;
            default:
                return false;
        }

        return true;
    }
}
