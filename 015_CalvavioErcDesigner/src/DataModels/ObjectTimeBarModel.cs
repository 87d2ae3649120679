/*
 * Wraps one object for a time bar, holding its command list and selection state. The command types
 * offered are chosen once in the constructor from the global command info list, keeping those
 * whose resource types include the object's. Light and smart object types are narrowed further by
 * their subtype.
 */
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.Helpers;
using System.ComponentModel;
using System.Collections.ObjectModel;

namespace Calvavio.ErcDesigner.DataModels;

public class ObjectTimeBarModel : INotifyPropertyChanged
{
    // Backing values
    private readonly ObjectModel _objectModel;
    private readonly ObservableCollection<CommandModel> _commands = [];
    public readonly CommandInfoModel[] _commandInfoList;
    private bool _isSelected;

    public ObjectTimeBarModel(ObjectModel objectModel)
    {
        _objectModel = objectModel;
        // The filter runs only at construction, so a later change of the object's light type or
        // smart object type does not change the offered commands.
        _commandInfoList = [.. CommandInfoHelper.CommandInfoList.Values.Where(ci => CommandInfoModelApplicable(ci))];
    }

    // Controls
    public ObjectModel ObjectModel
    {
        get => _objectModel;
    }

    public ObservableCollection<CommandModel> Commands
    {
        get => _commands;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public CommandInfoModel[] CommandInfoList => _commandInfoList;

    /// <summary>
    /// Shortcut to the preferences held by the RoomDirector singleton.
    /// </summary>
    public static PreferencesViewModel Preferences => RoomDirector.Instance.Preferences;

    // Update logic based on object type
    private bool CommandInfoModelApplicable(CommandInfoModel infoModel)
    {
        // check if command info model resource type correnspond object resource type
        if (infoModel.ResourceTypes.Any(rt => rt == _objectModel.ResourceType))
        {
            // check external object model type
            if (_objectModel.ResourceType == ErcBasics.Types.ResourceType.SmartObject)
            {
                // Assumes an object with the smart object resource type is an ExternalObjectModel,
                // then requires its object type among the command's external object types.
                var eom = _objectModel as ExternalObjectModel;
                return infoModel.ExternalObjectTypes.Any(eot => eot == eom.ObjectType);
            }

            // check light model type
            if (_objectModel.ResourceType == ErcBasics.Types.ResourceType.Light)
            {
                var eom = _objectModel as LightModel;
                // A light matches only if its light type is listed, e.g. a dimmer-only command is
                // left out for a single-color light.
                return infoModel.LightTypes.Any(eot => eot == eom.LightType);
            }

            // Any other resource type matches on resource type alone.
            return true;
        }

        return false;
    }

    // Properties
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected != value)
            {
                _isSelected = value;
                NotifyPropertyChanged(nameof(IsSelected));
            }
        }
    }
}
