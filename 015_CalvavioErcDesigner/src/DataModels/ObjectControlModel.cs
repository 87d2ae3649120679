/*
 * Holds the simulation controls for one object and sends the values it injects to the hub
 * connection. Turning IsSimulated on sends a simulation start command and then the current value.
 * Turning it off sends a stop command. Changing the injected digital value or the RFID token
 * resends the value in the background, while SetMomentaryAsync records a press state and waits for
 * its send. What is sent depends on the object's resource type, and IsMomentaryEnabled is
 * recomputed from the simulation flag, the digital value and the press state.
 */
using Calvavio.ErcBasics;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.CoreConnection;
using System.Collections.ObjectModel;
using System.ComponentModel;


namespace Calvavio.ErcDesigner.DataModels;

public class ObjectControlModel : INotifyPropertyChanged
{
    // backing values
    public readonly ObjectModel _objectModel;
    public bool _isSimulated;
    public bool _injectedDigitalValue;
    public int _injectedStateValue;
    public TokenModel _injectedRfidToken;
    public bool _isMomentaryEnabled;
    public bool _isMomentaryDown;

    // controls
    public ObjectModel ObjectModel => _objectModel;

    /// <summary>
    /// Every instance returns the same token list, read from the RoomDirector singleton's RFID view
    /// model at each access.
    /// </summary>
    public static ObservableCollection<TokenModel> RfidTokenList => RoomDirector.Instance.RfidViewModel.RfidTokenList;

    // Notify pattern
    public event PropertyChangedEventHandler PropertyChanged;

    protected void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public ObjectControlModel(ObjectModel objectModel)
    {
        _objectModel = objectModel;
    }

    public bool IsSimulated
    {
        get => _isSimulated;
        set
        {
            // Because of the equality guard, the notification and the hub start or stop command
            // run only on a real change, so setting the same value twice sends nothing.
            if (value != _isSimulated)
            {
                _isSimulated = value;
                NotifyPropertyChanged(nameof(IsSimulated));
                // The button state is recomputed before the hub calls start, so the bound button
                // reflects the new simulation flag at once.
                UpdateMomentaryButton();
                NotifySimulationChanged();
            }
        }
    }

    public bool IsMomentaryEnabled
    {
        get => _isMomentaryEnabled;
        set
        {
            if (value != _isMomentaryEnabled)
            {
                _isMomentaryEnabled = value;
                NotifyPropertyChanged(nameof(IsMomentaryEnabled));
            }
        }
    }

    public bool InjectedDigitalValue
    {
        get => _injectedDigitalValue;
        set
        {
            if (value != _injectedDigitalValue)
            {
                _injectedDigitalValue = value;
                NotifyPropertyChanged(nameof(InjectedDigitalValue));
                UpdateMomentaryButton();
                // The value is only resent when it actually changed, and the setter returns
                // without waiting for the hub.
                SendSimulatedValue();
            }
        }
    }

    public int InjectedStateValue
    {
        get => _injectedStateValue;
        set
        {
            if (value != _injectedStateValue)
            {
                _injectedStateValue = value;
                // Unlike the digital value and the token, a new state value only raises a
                // notification here; it is sent the next time SendSimulatedValueAsync runs.
                NotifyPropertyChanged(nameof(InjectedStateValue));
            }
        }
    }

    public TokenModel InjectedRfidToken
    {
        get => _injectedRfidToken;
        set
        {
            // Compares with the type's inequality operator, so assigning null after a token counts
            // as a change and sends "-".
            if (_injectedRfidToken != value)
            {
                _injectedRfidToken = value;
                NotifyPropertyChanged(nameof(InjectedRfidToken));
                SendSimulatedValue();
            }
        }
    }

    /// <summary>
    /// The send is awaited here, so the caller sees when the press or release has reached the hub;
    /// repeating the same press state sends nothing.
    /// </summary>
    public async Task SetMomentaryAsync(bool down)
    {
        if (_isMomentaryDown != down)
        {
            _isMomentaryDown = down;
            await SendSimulatedValueAsync();
        }
    }

    // Methods

    private void UpdateMomentaryButton()
    {
        // Example: simulated with digital value false gives enabled; digital value true and not
        // pressed gives disabled; digital value true while pressed gives enabled. When not
        // simulated, it is always disabled.
        IsMomentaryEnabled = _isSimulated && (!_injectedDigitalValue || _isMomentaryDown);
    }

    private void NotifySimulationChanged()
    {
        if (_isSimulated)
        {
            // The start command is awaited before the value inside one background task, so the hub
            // is in simulation mode when the first value arrives; the caller does not wait for
            // either.
            Task.Run(async () =>
            {
                await ConnectionService.Instance.HubConnector.InvokeCommand(_objectModel.Id, CommandType.CommandSimulationStart, null);
                await SendSimulatedValueAsync();
            });
        }
        else
        {
            Task.Run(async () =>
           {
               await ConnectionService.Instance.HubConnector.InvokeCommand(_objectModel.Id, CommandType.CommandSimulationStop, null);
           });
        }
    }

    private void SendSimulatedValue()
    {
        // Runs the send on the thread pool and discards the task, so property setters stay
        // synchronous.
        _ = Task.Run(SendSimulatedValueAsync);
    }

    internal async Task SendSimulatedValueAsync()
    {
        switch (_objectModel.ResourceType)
        {
            case ResourceType.Input:
                {
                    // A held press wins over the injected value: down gives 1 even when the
                    // injected value is false; otherwise 1 or 0 follows the injected value, sent
                    // as an unsigned integer.
                    var value = _isMomentaryDown || _injectedDigitalValue ? (uint)1 : 0;
                    await ConnectionService.Instance.HubConnector.InvokeCommand(_objectModel.Id, CommandType.CommandSimulationUpdateValue, [DtoTypedAttribute.FromValue("Value", value)]);
                    break;
                }

            case ResourceType.Sensor:
                {
                    // The sensor value is sent with the same number in both raw and interpreted
                    // form, e.g. 42 gives RawValue 42 and Value 42.
                    await ConnectionService.Instance.HubConnector.InvokeCommand(_objectModel.Id, CommandType.CommandSimulationUpdateValue, [DtoTypedAttribute.FromValue("Value", new Interpreted { RawValue = _injectedStateValue, Value = _injectedStateValue })]);
                    break;
                }

            case ResourceType.RfidReader:
                {
                    // With no token selected, "-" is sent instead of null.
                    string token = _injectedRfidToken?.Token ?? "-";
                    await ConnectionService.Instance.HubConnector.InvokeCommand(_objectModel.Id, CommandType.CommandSimulationUpdateValue, [DtoTypedAttribute.FromValue("Value", token)]);
                    break;
                }

            // Other resource types send no value at all.
            default:
                break;
        }
    }
}
