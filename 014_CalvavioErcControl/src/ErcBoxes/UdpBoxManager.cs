/*
 * Finds the ERC boxes on the network and carries the UDP datagrams between them and their drivers.
 * One UdpClient (bound to BoxSettings.BindAddress:LocalPort) sends and receives UdpBoxMessage
 * datagrams; a box is told apart by the sender address of what it sends.
 *
 * Discovery: every DiscoverInterval a Status message with MessageId 0 and no data goes to
 * DiscoveryAddress:Port. A box answers (and may announce itself unasked) with a Status message
 * whose data describes it:
 *   [0] box type (DeviceType value)  [1] version  [2] flags (bit 0 fixed IP, bit 1 indicating)
 *   [3] length n of the hardware id, then n ASCII bytes
 *   [next] node count, then per node: 4 ASCII bytes node id, node type (DeviceNodeType), flags
 *          (bit 0 indicating)
 * Any datagram from a box keeps it discovered; a box silent for DiscoverFailTimeout is dropped.
 *
 * Box requests outside the drivers are Status messages with MessageId 0 whose first data byte is
 * the request: 1 identify box (then 1 on / 0 off), 2 identify node (then 4 bytes node id and
 * 1 on / 0 off), 3 set the IP address (then 4 bytes IPv4; 0.0.0.0 returns to DHCP).
 *
 * A tick every MonitoringInterval runs ConnectionTickLogic on every subscribed driver; a received
 * message goes to the driver subscribed for the box's hardware id.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl.Services;
using Calvavio.ErcPrimitives.Types;
using Calvavio.ExternalUdpInterface;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace Calvavio.ErcControl.ErcBoxes
{
  public class UdpBoxManager : IUdpBoxCommunicator, IDisposable
  {
    private const byte RequestIdentifyBox = 1;
    private const byte RequestIdentifyNode = 2;
    private const byte RequestSetIpAddress = 3;

    private readonly DriverFactory _driverFactory;
    private readonly IEventNotifier? _eventNotifier;
    private readonly ConcurrentDictionary<string, DiscoveredBox> _boxes = new();
    private readonly ConcurrentDictionary<string, ErcBoxBase> _subscribers = new();
    private readonly MessageIdFactory _messageIdFactory = new();
    private UdpClient? _udp;
    private CancellationTokenSource? _cts;
    private Timer? _tickTimer;
    private DateTime _lastDiscoveryRequest = DateTime.MinValue;

    public BoxSettings BoxSettings { get; }

    /// <summary>Raised with the hardware id when a box is found (again).</summary>
    public event Action<string>? BoxDiscovered;

    public UdpBoxManager(DriverFactory driverFactory, IConfiguration configuration, IEventNotifier? eventNotifier = null)
    {
      _driverFactory = driverFactory;
      _eventNotifier = eventNotifier;
      BoxSettings = configuration.GetSection(nameof(BoxSettings)).Get<BoxSettings>() ?? new BoxSettings();
    }

    /// <summary>The port this manager receives on (useful when LocalPort is 0).</summary>
    public int LocalPort => ((IPEndPoint)_udp!.Client.LocalEndPoint!).Port;

    public void Start()
    {
      if (_udp != null) {
        return;
      }
      _udp = new UdpClient(new IPEndPoint(IPAddress.Parse(BoxSettings.BindAddress), BoxSettings.LocalPort)) { EnableBroadcast = true };
      _cts = new CancellationTokenSource();
      _ = ReceiveLoopAsync(_udp, _cts.Token);
      _tickTimer = new Timer(_ => Tick(), null, TimeSpan.Zero, BoxSettings.MonitoringInterval);
    }

    public void Stop()
    {
      _tickTimer?.Dispose();
      _tickTimer = null;
      _cts?.Cancel();
      _udp?.Dispose();
      _udp = null;
      _boxes.Clear();
    }

    public void Dispose() => Stop();

    public void Subscribe(ErcBoxBase ethernetBox) => _subscribers[ethernetBox.HardwareId] = ethernetBox;

    public void Unsubscribe(ErcBoxBase ethernetBox) => _subscribers.TryRemove(new KeyValuePair<string, ErcBoxBase>(ethernetBox.HardwareId, ethernetBox));

    public ushort GetNextMessageId() => _messageIdFactory.Next();

    public bool IsDiscovered(string hardwareId) => hardwareId != null && _boxes.ContainsKey(hardwareId);

    public void KeepDiscoveryAlive(string hardwareId)
    {
      if (hardwareId != null && _boxes.TryGetValue(hardwareId, out var box)) {
        box.LastDiscovery = DateTime.UtcNow;
      }
    }

    public IReadOnlyList<DiscoveredBox> GetDiscoveredBoxes() => _boxes.Values.ToList();

    /// <summary>
    /// Creates the driver for a discovered box; null while the box is not discovered.
    /// </summary>
    public DriverBase GetDriver(string hardwareId, DeviceType deviceType, int numericId)
    {
      if (!_boxes.TryGetValue(hardwareId ?? string.Empty, out var box)) {
        return null;
      }
      return _driverFactory.Create(deviceType, new DriverSettings {
        HardwareId = hardwareId,
        HardwareVersion = box.Version,
        IpAddress = box.IPAddress.ToString(),
        Port = box.UpdPort,
        NumericId = numericId
      });
    }

    public void SendMessage(UdpBoxMessage message, string hardwareId)
    {
      if (hardwareId != null && _boxes.TryGetValue(hardwareId, out var box)) {
        Send(message, new IPEndPoint(box.IPAddress, box.UpdPort));
      }
    }

    public void IdentifyBox(string hardwareId, bool on = true) => SendRequest(hardwareId, [RequestIdentifyBox, (byte)(on ? 1 : 0)]);

    public void StopIdentifyBoxes()
    {
      foreach (var box in _boxes.Values.Where(b => b.IsIndicating)) {
        IdentifyBox(box.BoxId, false);
      }
    }

    public void IdentifyNode(string hardwareId, string nodeId, bool on = true)
      => SendRequest(hardwareId, [RequestIdentifyNode, .. Encoding.ASCII.GetBytes(nodeId.PadRight(4)[..4]), (byte)(on ? 1 : 0)]);

    public void StopIdentifyNode(string hardwareId)
    {
      if (_boxes.TryGetValue(hardwareId, out var box)) {
        foreach (var node in box.DiscoveredNodes.Where(n => n.IsIndicating)) {
          IdentifyNode(hardwareId, node.NodeId, false);
        }
      }
    }

    public void SetFixedIpAddress(string hardwareId, string ipAddress)
      => SendRequest(hardwareId, [RequestSetIpAddress, .. IPAddress.Parse(ipAddress).MapToIPv4().GetAddressBytes()]);

    private void SendRequest(string hardwareId, byte[] data)
      => SendMessage(new UdpBoxMessage { MessageType = UdpPacketMessageType.Status, Data = data }, hardwareId);

    private void Send(UdpBoxMessage message, IPEndPoint endPoint)
    {
      try {
        _udp?.Send(message.ToBytes(), endPoint);
      }
      catch (Exception e) when (e is SocketException or ObjectDisposedException) {
        Log.Warning("Sending {MessageType} to {EndPoint} failed: {Error}", message.MessageType, endPoint, e.Message);
      }
    }

    private void Tick()
    {
      var now = DateTime.UtcNow;
      if (now - _lastDiscoveryRequest >= BoxSettings.DiscoverInterval) {
        _lastDiscoveryRequest = now;
        Send(new UdpBoxMessage { MessageType = UdpPacketMessageType.Status },
          new IPEndPoint(IPAddress.Parse(BoxSettings.DiscoveryAddress), BoxSettings.Port));
      }
      foreach (var box in _boxes.Values.Where(b => now - b.LastDiscovery > BoxSettings.DiscoverFailTimeout).ToList()) {
        Log.Information("Box {BoxId} is no longer discovered", box.BoxId);
        _boxes.TryRemove(box.BoxId, out _);
        _eventNotifier?.NotifyBoxDiscoveryChange();
      }
      foreach (var driver in _subscribers.Values) {
        driver.ConnectionTickLogic();
      }
    }

    private async Task ReceiveLoopAsync(UdpClient udp, CancellationToken token)
    {
      while (!token.IsCancellationRequested) {
        UdpReceiveResult result;
        try {
          result = await udp.ReceiveAsync(token);
        }
        catch (OperationCanceledException) {
          return;
        }
        catch (ObjectDisposedException) {
          return;
        }
        catch (SocketException) {
          continue;
        }
        if (!UdpBoxMessage.TryParse(result.Buffer, out var message)) {
          continue;
        }
        try {
          HandleMessage(message, result.RemoteEndPoint);
        }
        catch (Exception e) {
          Log.Error(e, "Handling a box message failed");
        }
      }
    }

    private void HandleMessage(UdpBoxMessage message, IPEndPoint sender)
    {
      DiscoveredBox? box;
      if (message.MessageType == UdpPacketMessageType.Status && message.MessageId == 0 && message.Data.Length >= 4) {
        box = UpdateDiscovery(message.Data, sender);
      }
      else {
        box = _boxes.Values.FirstOrDefault(b => b.IPAddress.Equals(sender.Address) && b.UpdPort == sender.Port);
      }
      if (box != null && _subscribers.TryGetValue(box.BoxId, out var driver)) {
        driver.HandleErcBoxMessage(message);
      }
    }

    private DiscoveredBox? UpdateDiscovery(byte[] data, IPEndPoint sender)
    {
      int idLength = data[3];
      if (4 + idLength > data.Length) {
        return null;
      }
      var boxId = Encoding.ASCII.GetString(data, 4, idLength);
      var isNew = !_boxes.TryGetValue(boxId, out var box);
      box ??= new DiscoveredBox(boxId);
      box.BoxType = (DeviceType)data[0];
      box.Version = data[1];
      box.IsFixedIpAddress = (data[2] & 1) != 0;
      box.IsIndicating = (data[2] & 2) != 0;
      box.IPAddress = sender.Address;
      box.UpdPort = sender.Port;
      box.LastDiscovery = DateTime.UtcNow;
      var nodes = new List<DiscoveredNode>();
      var idx = 4 + idLength;
      var nodeCount = idx < data.Length ? data[idx++] : 0;
      for (var i = 0; i < nodeCount && idx + 6 <= data.Length; i++, idx += 6) {
        nodes.Add(new DiscoveredNode {
          NodeId = Encoding.ASCII.GetString(data, idx, 4),
          NodeType = (DeviceNodeType)data[idx + 4],
          IsIndicating = (data[idx + 5] & 1) != 0
        });
      }
      box.DiscoveredNodes = nodes;
      if (isNew) {
        _boxes[boxId] = box;
        Log.Information("Box {BoxId} ({BoxType}) discovered at {EndPoint}", boxId, box.BoxType, sender);
        _eventNotifier?.NotifyBoxDiscoveryChange();
        BoxDiscovered?.Invoke(boxId);
      }
      return box;
    }
  }
}
