/*
 * Drives a DMX interface through the FTDI D2XX library. It opens the first FTDI device, keeps a
 * connection state and reports every change of that state to a handler. It also sends each frame
 * of channel values as a framed packet. Start stores the handler and opens the device,
 * SendDmxValues reopens a closed device before it writes, and Stop detaches the handler and closes
 * the device. Each packet is a four-byte header (start byte, label, little-endian length), then a
 * zero start code and the channel bytes, then an end byte.
 */
using System;
using System.Linq;
using FTD2XX_NET;
using Calvavio.ErcBasics.Types;
using Calvavio.Logging;

namespace Calvavio.ErcControl.DmxControl.Drivers;

internal class EnttecPro : DriverBase
{
    private IDriverStateHandler _driverStateHandler;

    private DeviceConnectionState _connectionState;

    /// <summary>
    /// The setter calls the handler only when the value really changes, so assigning the same state
    /// again raises no notification.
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

    public override DeviceConnectionState GetConnectionState()
    {
        return ConnectionState;
    }

    private readonly FTDI _dmxDevice = new FTDI();
    private const byte SET_DMX_TX_MODE = 6;
    private const byte DMX_START_CODE = 126;
    private const byte DMX_END_CODE = 231;
    private const byte OFFSET = 255;
    private const int DMX_HEADER_LENGTH = 4;
    private const int BYTE_LENGTH = 8;

    public override void Initialize(DriverSettings driverSettings)
    {
        base.Initialize(driverSettings);
    }

    public override void Start(IDriverStateHandler driverStateHandler, DeviceChannel[] channels)
    {
        _driverStateHandler = driverStateHandler;
        // Sets Disconnected before opening, so Open either leaves it there or moves it to Connected.
        ConnectionState = DeviceConnectionState.Disconnected;
        Open();
    }

    private bool Open()
    {
        var connectSucceed = false;

        try
        {
            // Always opens device index 0, so the first FTDI device enumerated is used.
            if (_dmxDevice.OpenByIndex(0) == FTDI.FT_STATUS.FT_OK)
            {
                if (_dmxDevice.IsOpen)
                {
                    connectSucceed = true;
                }
            }
        }
        catch (Exception e)
        {
            // An exception from the library is logged and counts as a failed connection, so the
            // state becomes Disconnected.
            TraceLog.Error(e);
        }

        if (connectSucceed)
        {
            ConnectionState = DeviceConnectionState.Connected;
        }
        else
        {
            ConnectionState = DeviceConnectionState.Disconnected;
        }

        return connectSucceed;
    }

    public override void Stop()
    {
        // Once the handler is cleared, later state changes are no longer reported to it.
        _driverStateHandler = null;
        if (_dmxDevice?.IsOpen == true)
        {
            _dmxDevice.Close();
        }
    }
    public const ushort FLOW_NONE = 0x0000;
    public override bool SendDmxValues(byte[] Data)
    {
        if (_dmxDevice.IsOpen)
        {
            return Write(SET_DMX_TX_MODE, Data);
        }
        else
        {
            // Reported as Connecting while the reopen is tried; Open then sets Connected or Disconnected.
            ConnectionState = DeviceConnectionState.Connecting;
            TraceLog.Warning($"FTDI not open on WriteDmx, reopening");

            if (Open())
            {
                return Write(SET_DMX_TX_MODE, Data);
            }

            TraceLog.Error($"Tried to write to Enttec Device, but it is not possible to open device");
        }

        return false;
    }

    private bool Write(byte Label, byte[] Data)
    {
        // Insert the start code 0 at position 1
        // In firmware it is used a pointer to data without the first position,
        // but the DMX package must have a start code 0 at first position
        Data = new byte[] { 0 }.Concat(Data).ToArray();

        // Get the pack header with the enttec API Label
        var ProHeader = GetProHeader(Label, Data.Length);

        // Create end pack with a end code
        var ProEnd = new byte[] { DMX_END_CODE };

        // All three writes are always attempted, and the result is false if any one of them was
        // short.
        bool success = true;

        // First write the package header
        if (!WriteBytesToEnttec(ProHeader))
        {
            success = false;
        }

        // The, the DMX values in in package Data
        if (!WriteBytesToEnttec(Data))
        {
            success = false;
        }

        // Finish with the footer of the package
        if (!WriteBytesToEnttec(ProEnd))
        {
            success = false;
        }

        return success;
    }

    private bool WriteBytesToEnttec(byte[] Data)
    {
        uint Bytes = 0;
        // Success means the reported count of written bytes equals the buffer length; a partial
        // write counts as failure.
        _dmxDevice.Write(Data, Data.Length, ref Bytes);

        if (Bytes == Data.Length)
            return true;
        else
            return false;
    }

    /// <summary>
    /// Example: a 513-byte payload (512 channels plus the start code) is 0x201, which gives the
    /// length bytes 0x01 then 0x02.
    /// </summary>
    private static byte[] GetProHeader(byte Label, int Length)
    {
        // Little endian
        return new byte[] { DMX_START_CODE, Label, (byte)(Length & OFFSET), (byte)(Length >> BYTE_LENGTH) };
    }

    public override void RequestStatus()
    {
    }
}
