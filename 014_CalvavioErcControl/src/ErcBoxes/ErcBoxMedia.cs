/*
 * Drives a box whose channel I/O goes through an external web service rather than through UDP node
 * commands. Start gives the base class no channels and hands the real channels to the web service,
 * passing this object as its state handler. The web service's callbacks then pass through this
 * object to the box's own handler. Over UDP the box only receives a description of this server
 * with the numeric id and host name. The reported connection state combines the box link with the
 * web service link.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl.ExternalServices;
using Calvavio.ExternalUdpInterface;
using System.Text;

namespace Calvavio.ErcControl.ErcBoxes
{
  /// <summary>
  /// As IDriverStateHandler this object receives events from _externalServiceWeb and forwards them
  /// to the handler given to Start, when that handler is set.
  /// </summary>
  internal class ErcBoxMedia : ErcBoxBase, IDriverStateHandler
  {
    private readonly ExternalServiceWeb             _externalServiceWeb;
    private readonly IServerAddressesService         _serverAddressesService;

    private int                                     _numericId;
    private int?                                    _hardwareVersion;

    public ErcBoxMedia(UdpBoxManager udpBoxManager, ExternalServiceWeb _externalServiceWeb, IServerAddressesService _serverAddressesService)
      : base(udpBoxManager)
    {
      this._externalServiceWeb = _externalServiceWeb;
      this._serverAddressesService = _serverAddressesService;
    }

    public override DeviceConnectionState GetConnectionState()
    {
      // Reports Connected only when the box and the web service are both connected. Any box state
      // other than Connected maps to Disconnected, including Connecting.
      switch (ConnectionState)
      {
        case DeviceConnectionState.Connected:
          if (_externalServiceWeb.GetConnectionState() == DeviceConnectionState.Connected)
            return DeviceConnectionState.Connected;

          // The box answers but its web service is not connected yet.
          return DeviceConnectionState.Connecting;

        default:
          return DeviceConnectionState.Disconnected;
      }
    }

    public override void Initialize(DriverSettings driverSettings)
    {
      base.Initialize(driverSettings);
      _numericId = driverSettings.NumericId;
      _hardwareVersion = driverSettings.HardwareVersion;
    }

    public override void SetName(string name)
    {
      base.SetName(name);

      _externalServiceWeb.SetName(name);
    }


    public void ConnectionStateChanged()
    {
      _driverStateHandler?.ConnectionStateChanged();
    }

    public void InputChanged(DeviceChannel channel, object value)
    {
      _driverStateHandler?.InputChanged(channel, value);
    }

    public void OutputChanged(DeviceChannel channel, object value)
    {
      _driverStateHandler?.OutputChanged(channel, value);
    }

    public void ProcessControllerDependent(NodeStatus nodeStatus, byte[] data)
    {
    }

    public override void Start(IDriverStateHandler? driverStateHandler, DeviceChannel[] channels)
    {
      // The base receives an empty channel array, so it holds no channels of its own. The web
      // service owns the channels and calls back into this object.
      base.Start(driverStateHandler, []);
      _externalServiceWeb.Start(this, channels);
    }

    public override void Stop()
    {
      // The web service is stopped before the base box.
      _externalServiceWeb.Stop();
      base.Stop();
    }

    protected override void HandleUpdate(UdpBoxMessage message)
    {
    }

    public override void SendCommand(CommandInterface.Dtos.DtoCommand dtoCommand)
    {
      _externalServiceWeb.SendCommand(dtoCommand);
    }

    protected override void SendConfiguration()
    {
      var port = _serverAddressesService.Port;
      var hostName = Environment.MachineName;

      // Fixed 18-byte payload. Bytes 0–1 hold the numeric id in BinaryWriter's little-endian
      // order, and bytes 2–16 hold up to 15 ASCII bytes of the machine name. Unused bytes stay
      // zero. For "HOST", bytes 2–5 are filled and bytes 6–17 are zero. Byte 17 is never written.
      var msg = new byte[18];
      using (var ms = new MemoryStream(msg))
      using (var bw = new BinaryWriter(ms, Encoding.ASCII))
      {
        // The cast keeps only the low 16 bits of the id.
        bw.Write((ushort)_numericId);

        var nameAsASCII = Encoding.ASCII.GetBytes(hostName);
        bw.Write(nameAsASCII, 0, Math.Min(nameAsASCII.Length, 15));
      }

      var messageToBox = new UdpBoxMessage
      {
        MessageType = UdpPacketMessageType.MediaServerDescription,
        Data = msg
      };

      SendMessage(messageToBox, null);
    }

    protected override void SendAllOutputStates()
    {
    }

    /// <summary>
    /// The id comes from the outer handler, not from _numericId stored in Initialize.
    /// </summary>
    public int GetNumericId()
    {
      return _driverStateHandler.GetNumericId();
    }


    public override void SetOutput(DeviceChannel channel, int value)
    {
      _externalServiceWeb.SetOutput(channel, value);
    }

    public override void SetProportion(DeviceChannel channel, double value, TimeSpan transitionDuration)
    {
      _externalServiceWeb.SetProportion(channel, value, transitionDuration);
    }

    public override void Pulse(DeviceChannel channel, int value, TimeSpan duration)
    {
      _externalServiceWeb.Pulse(channel, value, duration);
    }

    public override void PulseTrain(DeviceChannel channel, TimeSpan durationHigh, TimeSpan durationLow)
    {
      _externalServiceWeb.PulseTrain(channel, durationHigh, durationLow);
    }
  }
}
