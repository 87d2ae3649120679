/*
 * Drives the first FTDI device as a DMX output through a framed write protocol. Start stores the
 * state handler and opens the device. SendDmxValues wraps the channel bytes in a header and end
 * code and writes all three parts. If the device is found closed, it marks the connection Failing
 * and tries one reopen before giving up. Connection changes reach the handler through the
 * ConnectionState setter.
 */
using System.Linq;
using FTD2XX_NET;
using Calvavio.ErcBasics.Types;
using Calvavio.Logging;
using DeviceConnectionState = Calvavio.ErcBasics.Types.DeviceConnectionState;

namespace Calvavio.ErcControl.DmxControl.Drivers;

internal class EnttecPro : DriverBase
{
    /// <summary>
    /// Notifies the handler only when the state actually changes, so repeated assignments of the
    /// same value raise no callbacks.
    /// </summary>
    private DeviceConnectionState ConnectionState
    {
        get => _connectionState;
        set
        {
            if (_connectionState != value)
            {
                _connectionState = value;
                _driverStateHandler?.ConnectionStateChanged();
            }
        }
    }

    private IDriverStateHandler _driverStateHandler;
    private DeviceConnectionState _connectionState;

    private readonly FTDI _dmxDevice;
    private const byte SET_DMX_TX_MODE = 6;
    private const byte DMX_START_CODE = 126;
    private const byte DMX_END_CODE = 231;
    private const byte OFFSET = 255;
    private const int DMX_HEADER_LENGTH = 4;
    private const int BYTE_LENGTH = 8;

    // Known ftdi settings
    public const ushort FLOW_NONE = 0x0;

    public override DeviceConnectionState GetConnectionState()
    {
        return ConnectionState;
    }

    public EnttecPro()
    {
        _dmxDevice = new FTDI();
    }

    public override void Initialize(DriverSettings driverSettings)
    {
        base.Initialize(driverSettings);
    }

    public override void Start(IDriverStateHandler driverStateHandler, DeviceChannel[] channels)
    {
        _driverStateHandler = driverStateHandler;
        // Set to Disconnected before Open, so a successful Open reports a change to Connected.
        ConnectionState = DeviceConnectionState.Disconnected;

        Open();
    }

    private bool Open()
    {
        var result = false;

        try
        {
            // Opens device index 0, the first FTDI device. Exceptions are logged and count as a
            // failed open.
            if (_dmxDevice.OpenByIndex(0) == FTDI.FT_STATUS.FT_OK && _dmxDevice.IsOpen)
            {
                result = true;
            }
        }
        catch (System.Exception ex)
        {
            TraceLog.Error(ex);
        }

        if (result)
        {
            ConnectionState = DeviceConnectionState.Connected;
        }
        else
        {
            ConnectionState = DeviceConnectionState.Disconnected;
        }

        return result;
    }

    public override void Stop()
    {
        _driverStateHandler = null;
        
        if (_dmxDevice?.IsOpen ?? false)
        {
            _dmxDevice.Close();
        }
    }

    /// <summary>
    /// When the device is closed, the state passes through Failing, and Open then leaves it
    /// Connected or Disconnected.
    /// </summary>
    public override bool SendDmxValues(byte[] data)
    {
        if (_dmxDevice.IsOpen)
        {
            return Write(SET_DMX_TX_MODE, data);
        }

        // Try again
        ConnectionState = DeviceConnectionState.Failing;
        TraceLog.Warning("FTDI not open on WriteDmx, reopening");
        
        if (Open())
        {
            return Write(SET_DMX_TX_MODE, data);
        }

        TraceLog.Error("Tried to write to Enttec Device, but it is not possible to open device");
        return false;
    }
        
    /// <summary>
    /// Prepends a zero byte that counts in the length. All three writes are tried even after one
    /// fails, and the result is true only if each wrote fully.
    /// </summary>
    private bool Write(byte label, byte[] data)
    {
        data = new byte[] { 0 }.Concat(data).ToArray();

        var proHeader = GetProHeader(label, data.Length);
        var proEndCode = new[] { DMX_END_CODE };

        var returnValue = true;

        if (!WriteBytesToEnttec(proHeader))
        {
            returnValue = false;
        }

        if (!WriteBytesToEnttec(data))
        {
            returnValue = false;
        }

        if (!WriteBytesToEnttec(proEndCode))
        {
            returnValue = false;
        }

        return returnValue;
    }

    /// <summary>
    /// A partial write, where fewer bytes were written than given, counts as failure.
    /// </summary>
    private bool WriteBytesToEnttec(byte[] data)
    {
        uint bytesWritten = 0;
        _dmxDevice.Write(data, data.Length, ref bytesWritten);
        return bytesWritten == data.Length;
    }

    /// <summary>
    /// For 512 channels plus the leading zero, length 513 gives header[2] = 513 &amp; 255 = 1 and
    /// header[3] = 513 &gt;&gt; 8 = 2, low byte first.
    /// </summary>
    private static byte[] GetProHeader(byte label, int length)
    {
        var header = new byte[4];

        header[0] = DMX_START_CODE;
        header[1] = label;
        header[2] = (byte)(length & OFFSET);
        header[3] = (byte)(length >> BYTE_LENGTH);
        return header;
    }

    public override void RequestStatus()
    {
    }
}
