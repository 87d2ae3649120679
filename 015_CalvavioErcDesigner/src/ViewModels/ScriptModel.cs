/*
 * Lets the user build one script function call and shows both its prototype and the concrete call
 * text. The user picks a resource folder, then an object or a lock, switch or operation, then a
 * command. Each selection refreshes the filtered object and command views, pushes the command type
 * and target id into one shared CommandModel, and regenerates the two strings. Edits to that
 * CommandModel's attributes reach the model through a weak event handler and regenerate the
 * strings again. A lazily built world-space picker feeds its selection into the same setters. The
 * model also holds the editable script text, which is seeded from an embedded template when it is
 * empty, and it raises an event when a save is requested.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;
using Serilog;
using static Calvavio.ErcBasics.Types.CommandType;

namespace Calvavio.ErcDesigner.ViewModels;

/// <summary>
/// Selection setters always refresh dependent views and rebuild the output, even when the assigned
/// value is unchanged. Only the PropertyChanged notification is skipped in that case.
/// </summary>
public class ScriptModel : INotifyPropertyChanged
{
    /// <summary>
    /// Raised only by RequestSaveScript. Subscribers carry out the actual save.
    /// </summary>
    public event EventHandler OnRequestSave;
    public event PropertyChangedEventHandler PropertyChanged;

    private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Fixed at construction. InitScript reads it to choose which template seeds an empty script.
    /// </summary>
    private readonly PresentationType _presentationType;
    private bool _editScript;
    private string _script;
    /// <summary>
    /// The room director's resource views, minus Undefined, followed by three generic folders for
    /// the logic component kinds. ApplyPickedObject and the filters match folders by ResourceType.
    /// </summary>
    private readonly List<ResourceViewModelBase> _resourceCollection;
    public List<ResourceViewModelBase> ResourceCollection => _resourceCollection;

    private readonly ICollectionView _objectCollection;
    public ICollectionView ObjectCollection => _objectCollection;
    private readonly ICollectionView _commandCollection;
    public ICollectionView CommandCollection => _commandCollection;

    private readonly ICollectionView _locks;
    public ICollectionView Locks => _locks;

    private readonly ICollectionView _switches;
    public ICollectionView Switches => _switches;

    private readonly ICollectionView _operations;
    public ICollectionView Operations => _operations;

    /// <summary>
    /// Only the selection that matches CurrentResourceView's resource type is used when
    /// UpdateConstructedCommand picks the target id. The others keep their last values.
    /// </summary>
    private ResourceViewModelBase _currentResourceView;
    private ObjectModel _currentObject;
    private CommandInfoModel _currentCommand;

    private LogicComponentModel _currentLock;

    private LogicComponentModel _currentSwitch;

    private LogicComponentModel _currentOperation;

    private string _constructedPrototype;
    private string _constructedFunction;
    private ObjectPickerViewModel _objectPicker;

    /// <summary>
    /// Built on first access and cached afterwards. The source is the room objects whose resource
    /// type has a folder, excluding Undefined and poly devices, followed by all locks, switches and
    /// operations.
    /// </summary>
    public ObjectPickerViewModel ObjectPicker
    {
        get
        {
            if (_objectPicker != null)
                return _objectPicker;

            var roomDirector = RoomDirector.Instance;
            var objectStream = roomDirector.ObjectCollection
                .Where(item => _resourceCollection.Any(r => r.ResourceType == item.ResourceType)
                               && item.ResourceType != ResourceType.Undefined && !(item is ExternalObjectModel { ObjectType: SmartObjectType.SmartObjectPolyDevice }))
                .Concat(roomDirector.LogicComponentViewModel.LockCollection)
                .Concat(roomDirector.LogicComponentViewModel.SwitchCollection)
                .Concat(roomDirector.LogicComponentViewModel.OperationCollection);
            _objectPicker = new ObjectPickerViewModel(objectStream, roomDirector.RoomOverviewViewModel, new ObjectPickerState(), null, true);
            // Picking an object in the picker drives this model's selection. Every SelectedObject
            // change, including a change to null, goes through ApplyPickedObject.
            _objectPicker.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(ObjectPickerViewModel.SelectedObject))
                    ApplyPickedObject();
            };
            return _objectPicker;
        }
    }

    /// <summary>
    /// Routes a picked object into the folder and selection setters, so the picker and the combo
    /// boxes share one state.
    /// </summary>
    private void ApplyPickedObject()
    {
        var model = _objectPicker.SelectedObject;
        if (model == null)
        {
            // Clear selection regardless of current resource type.
            _currentObject = null;
            _currentLock = _currentSwitch = _currentOperation = null;
            CurrentCommand = null;
            _commandCollection.Refresh();
            UpdateConstructedCommand();
            return;
        }

        // The folder is switched first so that IsObjectResourceType and both filters match the
        // picked kind before the selection setter refreshes the command list. First throws if no
        // folder has the model's resource type.
        CurrentResourceView = _resourceCollection.First(r => r.ResourceType == model.ResourceType);

        switch (model.ResourceType)
        {
            // The casts rely on every model with a logic component resource type being a
            // LogicComponentModel.
            case ResourceType.LogicComponentLock:
                CurrentLock = (LogicComponentModel) model;
                break;
            case ResourceType.LogicComponentSwitch:
                CurrentSwitch = (LogicComponentModel) model;
                break;
            case ResourceType.LogicComponentOperation:
                CurrentOperation = (LogicComponentModel) model;
                break;
            default:
                CurrentObject = model;
                break;
        }

        // The world-space picker is not limited to the commands allowed by the selected
        // resource-type folder. If the current command cannot target the selected object,
        // reset it so the combo box does not keep an invalid selection.
        if (CurrentCommand is not null && !_commandCollection.Contains(CurrentCommand))
            CurrentCommand = null;
    }

    /// <summary>
    /// One CommandModel is reused for the model's whole lifetime. ChangeTypeAndObject replaces its
    /// type and target, and its attribute edits feed ConstructFunction.
    /// </summary>
    public CommandModel ConstructedCommand => _command;
    /// <summary>
    /// Starts with command type 0, no object and a trigger time of zero.
    /// </summary>
    readonly CommandModel _command = new CommandModel(0, null, TimeSpan.Zero);
    private bool _isObjectResourceType = true;

    /// <summary>
    /// Order matters: both views and the CommandModel handler must exist before CurrentResourceView
    /// is assigned, because its setter refreshes the views and rebuilds the output.
    /// </summary>
    public ScriptModel(PresentationType presentationType)
    {
        _presentationType = presentationType;
        _resourceCollection =  RoomDirector.Instance.ResourceViewModels.Where(m => m.ResourceType != ResourceType.Undefined).Union([
            new GenericResourceViewModel(ResourceType.LogicComponentLock, "Locks"),
            new GenericResourceViewModel(ResourceType.LogicComponentSwitch, "Switches"),
            new GenericResourceViewModel(ResourceType.LogicComponentOperation, "Operations"),
        ]).ToList();

        // Shows only ObjectModels of the current folder's resource type, excluding poly devices.
        // While no folder is selected the view is empty.
        _objectCollection = new ListCollectionView(new WeakObservableListSource(RoomDirector.Instance.ObjectCollection))
        {
            Filter = item => item is ObjectModel objectModel && CurrentResourceView != null
                                                             && objectModel.ResourceType == CurrentResourceView.ResourceType
                                                             && !(objectModel is ExternalObjectModel { ObjectType: SmartObjectType.SmartObjectPolyDevice })
        };
        // The command list needs the current selections, so every setter that changes them calls
        // Refresh on this view.
        _commandCollection = new ListCollectionView(CommandInfoHelper.CommandInfoList.Values.ToArray())
        {
            Filter = item =>
            {
                // A command with no script function name is never offered, whatever the target.
                if (item is CommandInfoModel commandInfo && GetScriptFunctionName(commandInfo) is not null)
                {
                    // In an object folder a command is offered only if an object is selected and
                    // its ResourceTypes include that object's type. With no object selected the
                    // list is empty.
                    if (IsObjectResourceType)
                    {
                        if (CurrentObject == null || commandInfo.ResourceTypes.All(rt => rt != CurrentObject.ResourceType))
                            return false;

                        // Smart objects are narrowed further: the command must list the object's
                        // external object type in ExternalObjectTypes.
                        if (CurrentObject.ResourceType is ResourceType.SmartObject)
                        {
                            var externalObjectModel = CurrentObject as ExternalObjectModel;
                            return commandInfo.ExternalObjectTypes.Any(eot => eot == externalObjectModel.ObjectType);
                        }
                        return true;
                    }
                    // In a logic component folder only the folder's resource type counts. The
                    // selected lock, switch or operation plays no part in the filter.
                    return commandInfo.ResourceTypes.Any(rt => rt == CurrentResourceView.ResourceType);
                }
                return false;
            }
        };
        // Live sorting keeps the list ordered by Name as names change, not only when items are
        // added.
        _locks = new ListCollectionView(new WeakObservableListSource(RoomDirector.Instance.LogicComponentViewModel.LockCollection))
        {
            IsLiveSorting = true
        };
        _locks.SortDescriptions.Add(new SortDescription(nameof(ObjectModel.Name), ListSortDirection.Ascending));
        _switches = new ListCollectionView(new WeakObservableListSource(RoomDirector.Instance.LogicComponentViewModel.SwitchCollection))
        {
            IsLiveSorting = true,
        };
        _switches.SortDescriptions.Add(new SortDescription(nameof(ObjectModel.Name), ListSortDirection.Ascending));
        _operations = new ListCollectionView(new WeakObservableListSource(RoomDirector.Instance.LogicComponentViewModel.OperationCollection))
        {
            IsLiveSorting = true,
        };
        _operations.SortDescriptions.Add(new SortDescription(nameof(ObjectModel.Name), ListSortDirection.Ascending));

        _command.HideDurationFromPrevious = true;
        // A weak handler, so the shared CommandModel does not keep this view model alive through
        // its PropertyChanged event.
        WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler(_command, nameof(INotifyPropertyChanged.PropertyChanged), ConstructedCommand_PropertyChanged);
        CurrentResourceView = _resourceCollection.FirstOrDefault();

        // With no command selected this sets both generated strings to empty.
        ConstructFunction();
    }

    /// <summary>
    /// Only attributes that appear in the generated text, or that choose a parameter or function
    /// name, trigger a rebuild. Type and target changes come through UpdateConstructedCommand,
    /// which calls ConstructFunction itself.
    /// </summary>
    private void ConstructedCommand_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(CommandModel.TriggerTimeSeconds):
            case nameof(CommandModel.MediaFileAttribute):
            case nameof(CommandModel.LoopMediaAttribute):
            case nameof(CommandModel.ColorAttribute):
            case nameof(CommandModel.ValueAttribute):
            case nameof(CommandModel.ParamAttribute):
            case nameof(CommandModel.PositionAttribute):
            case nameof(CommandModel.DurationAttribute):
            case nameof(CommandModel.DurationAttribute2):
            case nameof(CommandModel.UseByteValue):
            case nameof(CommandModel.ByteValue):
            case nameof(CommandModel.PercentageAttribute):
            case nameof(CommandModel.Percentage2Attribute):
            case nameof(CommandModel.PatternFileAttribute):
            case nameof(CommandModel.TemperatureAttribute):
            case nameof(CommandModel.ColorAttributeApplicable):
            case nameof(CommandModel.PercentageAttributeApplicable):
            case nameof(CommandModel.TemperatureAttributeApplicable):
            {
                ConstructFunction();
                break;
            }
            default:
                return;
        }
    }

    /// <summary>
    /// Builds the prototype first, then the call text with the same argument order. Every call
    /// starts with the quoted target id and the trigger time. For example, setPercentage on target
    /// pump with trigger 1.5 and applicable percentage 40 gives setPercentage('pump', 1.5, 40).
    /// </summary>
    private void ConstructFunction()
    {
        ConstructPrototype();
        if (_currentCommand is { CommandType: not Light })
        {
            // "0.##" with the invariant culture keeps at most two decimals and always uses a dot:
            // 2 gives "2" and 1.257 gives "1.26".
            var parameters = new List<string> {$"'{_command.ObjectId}'", _command.TriggerTimeSeconds.ToString("0.##", CultureInfo.InvariantCulture)};
            switch (_currentCommand.CommandType)
            {
                case StartOperation:
                    parameters.Add(_command.ValueAttribute.ToString());
                    parameters.Add(_command.DurationAttribute.ToString("0.###", CultureInfo.InvariantCulture));
                    break;
                case ExternalObjectAudioPlay:
                    parameters.Add(QuoteJsString(_command.ParamAttribute));
                    break;
                case Vibrate:
                    parameters.Add(_command.ValueAttribute.ToString());
                    break;
                case Delay:
                case Pulse:
                    parameters.Add(_command.DurationAttribute.ToString("0.###", CultureInfo.InvariantCulture));
                    break;
                case SetValue:
                    parameters.Add(_command.ValueAttribute.ToString());
                    break;
                case PulseOutputRepeating:
                    parameters.Add(_command.DurationAttribute.ToString("0.###", CultureInfo.InvariantCulture));
                    parameters.Add(_command.DurationAttribute2.ToString("0.###", CultureInfo.InvariantCulture));
                    break;
                case SetValues:
                    // An attribute that does not apply is passed as the JavaScript literal null,
                    // so the argument position stays fixed.
                    parameters.Add(_command.ColorAttributeApplicable ? _command.ColorAttribute.ToHexNoAlpha() : "null");
                    parameters.Add(_command.TemperatureAttributeApplicable ? _command.TemperatureAttribute.ToString("0.###", CultureInfo.InvariantCulture) : "null");
                    // With UseByteValue the intensity is written as the raw byte, otherwise as a
                    // percentage with up to three decimals. ConstructedLightFunctionName switches
                    // to the Byte variant under the same two flags.
                    parameters.Add(_command.PercentageAttributeApplicable ? (_command.UseByteValue && _currentCommand.CommandType is SetValues or Fade ? _command.ByteValue.ToString(CultureInfo.InvariantCulture) : _command.PercentageAttribute.ToString("0.###", CultureInfo.InvariantCulture)) : "null");
                    break;
                case Fade:
                    parameters.Add(_command.ColorAttributeApplicable ? _command.ColorAttribute.ToHexNoAlpha() : "null");
                    parameters.Add(_command.TemperatureAttributeApplicable ? _command.TemperatureAttribute.ToString("0.###", CultureInfo.InvariantCulture) : "null");
                    parameters.Add(_command.PercentageAttributeApplicable ? (_command.UseByteValue && _currentCommand.CommandType is SetValues or Fade ? _command.ByteValue.ToString(CultureInfo.InvariantCulture) : _command.PercentageAttribute.ToString("0.###", CultureInfo.InvariantCulture)) : "null");
                    parameters.Add(_command.DurationAttribute.ToString("0.###", CultureInfo.InvariantCulture));
                    break;
                case PlayLightPattern:
                    parameters.Add(QuoteJsString(_command.PatternFileAttribute));
                    // bool.ToString gives "True" or "False". Lowercasing turns it into a
                    // JavaScript literal.
                    parameters.Add(_command.LoopMediaAttribute.ToString().ToLower());
                    // Unlike setLight and transitionLight, this intensity slot ignores
                    // PercentageAttributeApplicable and is never null.
                    parameters.Add(_command.UseByteValue ? _command.ByteValue.ToString(CultureInfo.InvariantCulture) : _command.PercentageAttribute.ToString("0.###", CultureInfo.InvariantCulture));
                    // Always exactly two decimals: 1 gives "1.00".
                    parameters.Add(_command.SpeedFactorAttribute.ToString("0.00", CultureInfo.InvariantCulture));
                    break;
                case SetRelativeOutput:
                    parameters.Add(_command.PercentageAttributeApplicable ? _command.PercentageAttribute.ToString("0.###", CultureInfo.InvariantCulture): "null");
                    break;
                case SetRelativeOutputProp:
                    parameters.Add(_command.PercentageAttributeApplicable ? _command.PercentageAttribute.ToString("0.###", CultureInfo.InvariantCulture) : "null");
                    parameters.Add(_command.DurationAttribute.ToString("0.###", CultureInfo.InvariantCulture));
                    break;
                case PlayMedia:
                    parameters.Add(QuoteJsString(_command.MediaFileAttribute));
                    parameters.Add(_command.PositionAttribute.ToString("0.###", CultureInfo.InvariantCulture));
                    parameters.Add(_command.PercentageAttributeApplicable ? _command.PercentageAttribute.ToString("0.###", CultureInfo.InvariantCulture) : "null");
                    parameters.Add(_command.LoopMediaAttribute.ToString().ToLower());
                    break;
                case FadeVolume:
                case StopMedia:
                case MediaPause:
                    parameters.Add(_command.PercentageAttributeApplicable ? _command.PercentageAttribute.ToString("0.###", CultureInfo.InvariantCulture) : "null");
                    parameters.Add(_command.DurationAttribute.ToString("0.###", CultureInfo.InvariantCulture));
                    break;
                case SetMediaDuckingLevel:
                    parameters.Add(_command.Percentage2Attribute.ToString("0.###", CultureInfo.InvariantCulture));
                    break;
                case SimpleAudioOpenChannel:
                    parameters.Add(QuoteJsString(_command.ParamAttribute));
                    parameters.Add(_command.PercentageAttributeApplicable ? _command.PercentageAttribute.ToString("0.###", CultureInfo.InvariantCulture) : "null");
                    break;
                case AudioPlayerTextToSpeech:
                case ShowImage:
                    parameters.Add(QuoteJsString(_command.MediaFileAttribute));
                    break;
                case DisplayMsg:
                case ShowText:
                    parameters.Add(QuoteJsString(_command.ParamAttribute));
                    break;
                case PlayScene:
                case PlayDmxScene:
                    parameters.Add(QuoteJsString(_command.ParamAttribute));
                    break;
                case Execute:
                    parameters.Add(QuoteJsString(_command.ParamAttribute));
                    break;
            }
            // Arguments are joined with a comma and a space behind the resolved function name.
            ConstructedFunction = ConstructedLightFunctionName() + "(" + string.Join(", ", parameters) + ")";
        }
        else if (_currentCommand is { CommandType: Light })
        {
            // For Light the text begins with "= " and carries only the quoted target id, with no
            // trigger time.
            ConstructedFunction = $"= {GetScriptFunctionName(_currentCommand)}('{_command.ObjectId}')";
        }
        else
        {
            ConstructedFunction = string.Empty;
        }
    }

    /// <summary>
    /// The Byte variants are used only for setLight, transitionLight and playPattern, and only when
    /// UseByteValue and PercentageAttributeApplicable are both true. For example, Fade with
    /// UseByteValue set and intensity applicable gives transitionLightByte; with intensity not
    /// applicable it gives transitionLight.
    /// </summary>
    private string ConstructedLightFunctionName()
    {
        return _command.UseByteValue && _command.PercentageAttributeApplicable
            ? _currentCommand.CommandType switch
            {
                SetValues => "setLightByte",
                Fade => "transitionLightByte",
                PlayLightPattern => "playPatternByte",
                _ => GetScriptFunctionName(_currentCommand)
            }
            : GetScriptFunctionName(_currentCommand);
    }

    /// <summary>
    /// Mirrors ConstructFunction position by position with placeholder names, so a change to one
    /// switch must be made in the other.
    /// </summary>
    private void ConstructPrototype()
    {
        if (_currentCommand is { CommandType: not Light })
        {
            // For logic component folders the first argument is named "name", because
            // UpdateConstructedCommand targets the component's Name rather than an object id.
            var parameters = new List<string> {IsObjectResourceType ? "objectId" : "name", "startTimeSecs"};
            switch (_currentCommand.CommandType)
            {
                case StartOperation:
                    parameters.Add("repeatCount");
                    parameters.Add("repeatInterval");
                    break;
                case ExternalObjectAudioPlay:
                    parameters.Add("value");
                    break;
                case Vibrate:
                    parameters.Add("intValue");
                    break;
                case Delay:
                case Pulse:
                    parameters.Add("durationSecs");
                    break;
                case SetValue:
                    parameters.Add("value");
                    break;
                case PulseOutputRepeating:
                    parameters.Add("durationSecs");
                    parameters.Add("duration2Secs");
                    break;
                case SetValues:
                    parameters.Add("rgbColor");
                    parameters.Add("temperature");
                    parameters.Add(_command.UseByteValue && _command.PercentageAttributeApplicable ? "byteValue" : "intensity");
                    break;
                case Fade:
                    parameters.Add("rgbColor");
                    parameters.Add("temperature");
                    parameters.Add(_command.UseByteValue && _command.PercentageAttributeApplicable ? "byteValue" : "intensity");
                    parameters.Add("durationSecs");
                    break;
                case PlayLightPattern:
                    parameters.Add("patternFile");
                    parameters.Add("loop");
                    // Follows UseByteValue alone, matching the argument written for
                    // PlayLightPattern in ConstructFunction.
                    parameters.Add(_command.UseByteValue ? "byteValue" : "masterIntensity");
                    parameters.Add("speedFactor");
                    break;
                case SetRelativeOutput:
                    parameters.Add("percentage");
                    break;
                case SetRelativeOutputProp:
                    parameters.Add("percentage");
                    parameters.Add("durationSecs");
                    break;
                case PlayMedia:
                    parameters.Add("mediaFile");
                    parameters.Add("startPosSecs");
                    parameters.Add("volume");
                    parameters.Add("loop");
                    break;
                case FadeVolume:
                case StopMedia:
                case MediaPause:
                    parameters.Add("volume");
                    parameters.Add("durationSecs");
                    break;
                case SetMediaDuckingLevel:
                    parameters.Add("level");
                    break;
                case SimpleAudioOpenChannel:
                    parameters.Add("audioPlayerChannel");
                    parameters.Add("volume");
                    break;
                case AudioPlayerTextToSpeech:
                case ShowImage:
                    parameters.Add("mediaFile");
                    break;
                case DisplayMsg:
                case ShowText:
                    parameters.Add("text");
                    break;
                case PlayScene:
                case PlayDmxScene:
                    parameters.Add("scene");
                    break;
                case Execute:
                    parameters.Add("customParams");
                    break;
            }
            ConstructedPrototype = ConstructedLightFunctionName() + "(" + string.Join(", ", parameters) + ")";
        }
        else if (_currentCommand is { CommandType: Light })
        {
            ConstructedPrototype = $"= {GetScriptFunctionName(_currentCommand)}(objectId)";
        }
        else
        {
            ConstructedPrototype = string.Empty;
        }
    }

    /// <summary>
    /// Wraps the value in single quotes and treats null as empty, giving ''. Backslashes are
    /// escaped before quotes so that the backslash added before a quote is not doubled again. For
    /// example, it's becomes 'it\'s'.
    /// </summary>
    private static string QuoteJsString(string value) =>
        $"'{(value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'")}'";

    /// <summary>
    /// The script function (registered by the core's ScriptAgent) that sends the command; null when
    /// no script function does, so the builder does not offer it (an unknown call stops the script).
    /// </summary>
    private static string GetScriptFunctionName(CommandInfoModel command)
    {
        // Commands in the last named group reuse their own camel-case name from the command info.
        // Every other unlisted type yields null and is filtered out of the command list.
        return command.CommandType switch
        {
            StartOperation => "launchOperation",
            CancelOperation => "cancelOperation",
            LockOperation => "lock",
            UnlockOperation => "unlock",
            SwitchOnOperation => "switchOn",
            SwitchOffOperation => "switchOff",
            PulseOutputRepeating => "pulseTrain",
            SetValues => "setLight",
            Fade => "transitionLight",
            PlayLightPattern => "playPattern",
            SetRelativeOutput => "setPercentage",
            SetRelativeOutputProp => "transitionPercentage",
            SimpleAudioOpenChannel => "enableInput",
            SimpleAudioCloseChannel => "disableInput",
            PlayScene or PlayDmxScene => "playScene",
            SetValue or Pulse or PlayMedia or StopMedia or FadeVolume or ShowImage or ShowText or Execute => command.CommandCamelCaseName,
            _ => null
        };
    }

    #region Properties

    /// <summary>
    /// The change notification fires only on a real change, but the flag, both views and the
    /// generated call are recomputed on every assignment. Assigning null leaves
    /// IsObjectResourceType at its previous value.
    /// </summary>
    public ResourceViewModelBase CurrentResourceView
    {
        get => _currentResourceView;
        set
        {
            if (!ReferenceEquals(value, _currentResourceView))
            {
                _currentResourceView = value;
                NotifyPropertyChanged();
            }

            if (_currentResourceView is not null)
            {
                var rt = _currentResourceView.ResourceType;
                // False only for the three logic component folders. The command filter and the
                // prototype's first parameter name both depend on this flag.
                IsObjectResourceType = rt is not (ResourceType.LogicComponentLock or ResourceType.LogicComponentSwitch or ResourceType.LogicComponentOperation);
            }
            _objectCollection.Refresh();
            _commandCollection.Refresh();
            UpdateConstructedCommand();
        }
    }

    /// <summary>
    /// The command list is refreshed because its filter depends on the selected object's resource
    /// type and external object type.
    /// </summary>
    public ObjectModel CurrentObject
    {
        get => _currentObject;
        set
        {
            if (!ReferenceEquals(value, _currentObject))
            {
                _currentObject = value;
                NotifyPropertyChanged();
            }
            _commandCollection.Refresh();
            UpdateConstructedCommand();
        }
    }

    /// <summary>
    /// When the Locks folder is current, this lock's Name becomes the CommandModel's target.
    /// CurrentSwitch and CurrentOperation below follow the same rule for their folders.
    /// </summary>
    public LogicComponentModel CurrentLock
    {
        get => _currentLock;
        set
        {
            if (!ReferenceEquals(value, _currentLock))
            {
                _currentLock = value;
                NotifyPropertyChanged();
            }
            _commandCollection.Refresh();
            UpdateConstructedCommand();
        }
    }

    public LogicComponentModel CurrentSwitch
    {
        get => _currentSwitch;
        set
        {
            if (!ReferenceEquals(value, _currentSwitch))
            {
                _currentSwitch = value;
                NotifyPropertyChanged();
            }
            _commandCollection.Refresh();
            UpdateConstructedCommand();
        }
    }

    public LogicComponentModel CurrentOperation
    {
        get => _currentOperation;
        set
        {
            if (!ReferenceEquals(value, _currentOperation))
            {
                _currentOperation = value;
                NotifyPropertyChanged();
            }
            _commandCollection.Refresh();
            UpdateConstructedCommand();
        }
    }

    /// <summary>
    /// Set by the CurrentResourceView setter. The notification fires only on a real change.
    /// </summary>
    public bool IsObjectResourceType
    {
        get => _isObjectResourceType;
        set
        {
            if (value != _isObjectResourceType)
            {
                _isObjectResourceType = value;
                NotifyPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The command list is not refreshed here, because the filter does not depend on the chosen
    /// command. The generated call is always rebuilt.
    /// </summary>
    public CommandInfoModel CurrentCommand
    {
        get => _currentCommand;
        set
        {
            if (!ReferenceEquals(value, _currentCommand))
            {
                _currentCommand = value;
                NotifyPropertyChanged();
            }
            UpdateConstructedCommand();
        }
    }

    /// <summary>
    /// Uses an ordinal string comparison, so an equal text raises no notification.
    /// ConstructedPrototype below behaves the same way.
    /// </summary>
    public string ConstructedFunction
    {
        get => _constructedFunction;
        set
        {
            if (value != _constructedFunction)
            {
                _constructedFunction = value;
                NotifyPropertyChanged();
            }
        }
    }

    public string ConstructedPrototype
    {
        get => _constructedPrototype;
        set
        {
            if (value != _constructedPrototype)
            {
                _constructedPrototype = value;
                NotifyPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Pushes the selected command type and the folder-dependent target into the shared
    /// CommandModel, then regenerates the strings. It dereferences CurrentResourceView, so a folder
    /// must be selected first.
    /// </summary>
    private void UpdateConstructedCommand()
    {
        // With no command selected, command type 0 is pushed.
        var commandType = _currentCommand?.CommandType ?? 0;
        string id = null;
        // Logic component folders target the component's Name. Every other folder targets the
        // selected object's Id, and the target is null when nothing is selected.
        switch (CurrentResourceView.ResourceType)
        {
            case ResourceType.LogicComponentLock:
                id = _currentLock?.Name;
                break;
            case ResourceType.LogicComponentSwitch:
                id = _currentSwitch?.Name;
                break;
            case ResourceType.LogicComponentOperation:
                id = _currentOperation?.Name;
                break;
            default:
                id = _currentObject?.Id;
                break;
        }
        ConstructedCommand.ChangeTypeAndObject(commandType, id);

        // Called explicitly because type and target changes are not in the list that
        // ConstructedCommand_PropertyChanged reacts to.
        ConstructFunction();
    }

    public bool EditScript
    {
        get => _editScript;
        set
        {
            if (_editScript != value)
            {
                _editScript = value;
                NotifyPropertyChanged();
            }
        }
    }

    public string Script
    {
        get => _script;
        set
        {
            if (_script != value)
            {
                _script = value;
                NotifyPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Seeds the script only when it is null or empty, so existing text is never overwritten.
    /// Puzzle presentations get the puzzle template and all other types get the operation template.
    /// </summary>
    internal void InitScript()
    {
        if (String.IsNullOrEmpty(_script))
        {
            if (_presentationType == PresentationType.Puzzle)
            {
                Script = LoadTemplate("PuzzleScript.js");
            }
            else
            {
                Script = LoadTemplate("OperationScript.js");
            }
        }
    }

    /// <summary>
    /// Does not save anything itself; it only notifies subscribers of OnRequestSave.
    /// </summary>
    internal void RequestSaveScript()
    {
        OnRequestSave?.Invoke(this, EventArgs.Empty);
    }

    #endregion

    /// <summary>
    /// Reads a template embedded in this assembly. For example, PuzzleScript.js is looked up as
    /// Calvavio.ErcDesigner.ScriptTemplates.PuzzleScript.js.
    /// </summary>
    public static string LoadTemplate(string templateName)
    {
        var assembly = Assembly.GetExecutingAssembly();
        var resourceName = "Calvavio.ErcDesigner.ScriptTemplates." + templateName;
        using var stream = assembly.GetManifestResourceStream(resourceName);
        // A missing resource is logged and yields an empty string, so InitScript leaves the script
        // empty and tries again on its next call.
        if (stream == null)
        {
            Log.Error("Script template not found: {Template}", templateName);
            return "";
        }

        // The StreamReader detects a byte order mark and otherwise reads UTF-8. Both the reader
        // and the stream are disposed when the method returns.
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
