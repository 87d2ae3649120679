using Calvavio.ErcBasics.Dtos;
using System;

namespace Calvavio.ErcControl;

using ErcBasics.Config;
using ErcBasics.Types;
using ErcControl.ErcBoxes;

/// <summary>
/// Base module class for concrete modules which are driven by a driver.
/// </summary>
public abstract class ControlModule : IDisposable, IDriverStateHandler
{
    private bool _disposedValue;
    private DeviceConnectionState _connectionState = DeviceConnectionState.Disconnected;
    protected DriverBase _driver;

    /// <summary>
    /// Gets the string ID.
    /// </summary>
    public string Id { get; private set; }

    /// <summary>
    /// Gets the numeric ID.
    /// </summary>
    public int NumericId { get; private set; }

    /// <summary>
    /// Initializes module information.
    /// </summary>
    internal virtual void Initialize(CfgDevice cfgDevice)
    {
        Id = cfgDevice.Id;
        NumericId = _currentNumericId++;
    }

    /// <summary>
    /// Loads logic configuration specific for this module.
    /// </summary>
    /// <param name="logicConfiguration"></param>
    public virtual void LoadLogicSetup(LogicConfiguration logicConfiguration) { }

    /// <summary>
    /// Resets model specific logic cache.
    /// </summary>
    public virtual void ClearLogicSetup() { }

    /// <summary>
    /// Adds a module dependent behavior to the device.
    /// </summary>
    public virtual void HandleDiscoveredDevice(string hardwareId) { }

    /// <summary>
    /// Gets connection state of a control module object.
    /// If driver is not present, always returns <see cref="DeviceConnectionState.Disconnected"/>.
    /// </summary>
    /// <value>
    /// The connection state.
    /// </value>
    public DeviceConnectionState ConnectionState
    {
        get
        {
            return _connectionState;
        }
        set
        {
            if (_connectionState != value)
            {
                // Set state of the connection.
                _connectionState = value;
                DataPointManager.Instance.SetDataPointValue(Id, _connectionState);
            }
        }
    }

    /// <summary>
    /// Releases resources obtained from the initialization stage.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposedValue)
        {
            if (disposing)
            {
                Stop();
            }
            _disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Starts module operation.
    /// </summary>
    public abstract void Start(ResourceConfiguration resourceConfiguration);

    /// <summary>
    /// Stops module operation.
    /// </summary>
    public abstract void Stop();

    /// <summary>
    /// Resend outputs command to the driver.
    /// </summary>
    public virtual void InputChanged(DeviceChannel channel, object value)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Resend outputs command to the driver.
    /// </summary>
    public virtual void OutputChanged(DeviceChannel channel, object value)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Performs a module specific byte array conversion.
    /// </summary>
    public virtual void ProcessControllerDependent(ErcBoxes.NodeStatus nodeStatus, byte[] status)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Called by driver when connection state is changed.
    /// </summary>
    public virtual void ConnectionStateChanged()
    {
        ConnectionState = (_driver == null)
            ? DeviceConnectionState.Disconnected
            : _driver.GetConnectionState();
    }
    /// <summary>
    /// Gets an integer identifier of the module.
    /// </summary>
    /// <returns>Integer module identifier.</returns>
    public int GetNumericId()
    {
        return NumericId;
    }

    private static int _currentNumericId = 1;

}

/// <summary>
/// Represents a data point which serves as communication endpoint between external interface and control module.
/// </summary>
public struct DataPoint
{
    private object _value;
    private DataPointLogPolicy _logPolicy;
    private DtoOutputPulse _outputPulse;

    public object Value { readonly get => _value; set => _value = value; }
    public DataPointLogPolicy LogPolicy { readonly get => _logPolicy; set => _logPolicy = value; }
    public DtoOutputPulse OutputPulse { readonly get => _outputPulse; set => _outputPulse = value; }
    public readonly string Id => _objectId;
    public readonly ResourceType ResourceType => _resourceType;
    public readonly SmartObjectType ExternalObjectType => _externalObjectType;

    private readonly string _objectId;
    private readonly ResourceType _resourceType;
    private readonly SmartObjectType _externalObjectType;
    
    public DataPoint(string objectId, ResourceType resourceType, SmartObjectType externalObjectType = SmartObjectType.None)
    {
        _objectId = objectId;
        _resourceType = resourceType;
        _externalObjectType = externalObjectType;
    }
}
