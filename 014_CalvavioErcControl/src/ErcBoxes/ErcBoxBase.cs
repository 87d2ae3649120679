/*
 * Drives one ERC box over UDP through the shared UdpBoxManager. Configuration and command messages
 * get an id and wait in a pending queue. They move to an in-flight list, limited to MaxInflight
 * entries and one per node, until a ResultOk, ResultCommand or NotAllowed reply with the same id
 * frees them or their retries run out. ConnectionTickLogic is the periodic driver: it schedules
 * configuration until the box acknowledges it, checks the heartbeat every few ticks, follows
 * discovery and resends timed-out messages. Until Start runs, the state stays Unknown, so ticks
 * neither configure nor check the heartbeat.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ExternalUdpInterface;
using Serilog;

namespace Calvavio.ErcControl.ErcBoxes {
  public abstract class ErcBoxBase : DriverBase {
    protected IDriverStateHandler _driverStateHandler;
    private DeviceConnectionState _connectionState;
    protected readonly UdpBoxManager _boxManager;
    private DateTime _lastHeartBeatReceived = DateTime.MinValue;
    private bool _isStarted = false;
    /// <summary>
    /// Becomes true only when a configuration message gets ResultOk, and is cleared by Start,
    /// NotAllowed or an expired heartbeat; while it is false, ErcLink updates are ignored.
    /// </summary>
    protected bool _clientConfigured = false;
    /// <summary>
    /// Makes a nested call skip the tick body; the finally block in ConnectionTickLogic resets it.
    /// </summary>
    private bool _tickLogicBusy = false;

    private readonly TimeSpan _ackTimeout;
    private readonly int _maxRetries;
    private readonly int _maxInflight;
    private readonly TimeSpan _heartBeatFailTimeout;
    /// <summary>
    /// Ticks between heartbeat checks, truncated; with the BoxSettings defaults this is 1000 ms /
    /// 50 ms = 20.
    /// </summary>
    private readonly int _heartBeatMonitoringDivider;
    /// <summary>
    /// Decrements on every tick, even a skipped one.
    /// </summary>
    private int _heartBeatDownCounter = 0;

    protected List<DeviceChannel> _channels;
    protected abstract void HandleUpdate(UdpBoxMessage message);

    /// <summary>
    /// The setter ignores repeated values, so the log entry and ConnectionStateChanged fire only on
    /// a real change.
    /// </summary>
    protected DeviceConnectionState ConnectionState {
      get => _connectionState;
      set {
        if (_connectionState != value) {
          Log.Information("Connection state changed from {OldState} to {NewState} for BoxId: {BoxId}", _connectionState, value, HardwareId);
          _connectionState = value;
          _driverStateHandler?.ConnectionStateChanged();
        }
      }
    }

    public override DeviceConnectionState GetConnectionState() => ConnectionState;

    private readonly List<PendingMessage> _pendingQueue = new();
    /// <summary>
    /// Sent messages awaiting a reply, matched by MessageId.
    /// </summary>
    private readonly List<PendingMessage> _inflight = new();
    private readonly Lock _pendingMessageLock = new Lock();


    /// <summary>
    /// The limits are copied from BoxSettings once, so later edits to the settings object do not
    /// reach this box.
    /// </summary>
    public ErcBoxBase(UdpBoxManager boxManager) {
      _maxRetries = boxManager.BoxSettings.MaxMessageRetryCount;
      _ackTimeout = boxManager.BoxSettings.MessageReplyTimeout;
      _maxInflight = boxManager.BoxSettings.MaxInflight;
      _heartBeatFailTimeout = boxManager.BoxSettings.HeartBeatFailTimeout;
      _heartBeatMonitoringDivider = (int)(boxManager.BoxSettings.HeartBeatInterval.TotalMilliseconds / boxManager.BoxSettings.MonitoringInterval.TotalMilliseconds);
      _boxManager = boxManager;
      _isStarted = false;
      ConnectionState = DeviceConnectionState.Unknown;
    }

    /// <summary>
    /// Clearing _clientConfigured and entering Disconnected makes the next tick send the
    /// configuration.
    /// </summary>
    public override void Start(IDriverStateHandler driverStateHandler, DeviceChannel[] channels) {
      if (channels == null) {
        channels = [];
      }
      _channels = channels.ToList();
      _driverStateHandler = driverStateHandler;
      _boxManager.Subscribe(this);
      ConnectionState = DeviceConnectionState.Disconnected;
      _isStarted = true;
      _clientConfigured = false;
    }

    /// <summary>
    /// GoodBye is neither configuration nor command, so SendMessage hands it straight to the box
    /// manager with no id, queue or retry.
    /// </summary>
    public override void Stop() {
      _boxManager.Unsubscribe(this);
      ConnectionState = DeviceConnectionState.Unknown;
      _isStarted = false;
      _driverStateHandler = null;
      _channels = null;
      lock (_pendingMessageLock) {
        _pendingQueue.Clear();
        _inflight.Clear();
      }

      var message = new UdpBoxMessage() {
        MessageType = UdpPacketMessageType.GoodBye,
        Data = [0x01]
      };

      SendMessage(message);
    }

    protected abstract void SendConfiguration();
    protected abstract void SendAllOutputStates();

    protected void SendMessageImmediately(UdpBoxMessage message) {
      _boxManager?.SendMessage(message, HardwareId);
    }

    /// <summary>
    /// Configuration and command messages get a fresh id and are queued and tracked until
    /// acknowledged. Every other type is sent once, untracked. A non-null nodeId keeps messages for
    /// that node one at a time.
    /// </summary>
    public void SendMessage(UdpBoxMessage message, string nodeId = null) {
      if (IsConfiguration(message.MessageType) || message.MessageType == UdpPacketMessageType.Command) {
        ushort id = _boxManager.GetNextMessageId();
        message.MessageId = id;
        var pending = new PendingMessage {
          Message = message,
          MessageId = id,
          LastSent = DateTime.MinValue,
          Attempts = 0,
          NodeId = nodeId
        };
        lock (_pendingMessageLock) {
          _pendingQueue.Add(pending);
        }
        TrySendNextPendingMessage();
      }
      else {
        SendMessageImmediately(message);
      }
    }

    /// <summary>
    /// Runs under _pendingMessageLock. A message without a node goes to the end. Otherwise it moves
    /// to the end with every queued message of its node, in order: queue [A(n1), B(n2), C(n1)] plus
    /// X(n1) becomes [B, X, A, C].
    /// </summary>
    private void RequeueNodeToBack(PendingMessage busyMessage) {
      if (busyMessage.NodeId == null) {
        _pendingQueue.Add(busyMessage);
        return;
      }
      string nodeId = busyMessage.NodeId;
      var movedMessages = _pendingQueue.Where(m => m.NodeId == nodeId).ToList();
      _pendingQueue.RemoveAll(m => m.NodeId == nodeId);
      movedMessages.Insert(0, busyMessage);
      _pendingQueue.AddRange(movedMessages);
    }

    /// <summary>
    /// Walks a snapshot of the queue in order until the in-flight cap is reached. A message
    /// qualifies if it has no node or its node has nothing in flight, so a second message for one
    /// node stays queued. Attempts and LastSent are stamped under the lock, and the sends happen
    /// after it is released.
    /// </summary>
    private void TrySendNextPendingMessage() {
      List<PendingMessage> toSend = new();

      lock (_pendingMessageLock) {
        if (_pendingQueue.Count == 0) {
          return;
        }

        foreach (var pending in _pendingQueue.ToList()) {
          if (_inflight.Count >= _maxInflight) {
            break;
          }
          if (pending.NodeId == null || !_inflight.Any(m => m.NodeId == pending.NodeId)) {
            _pendingQueue.Remove(pending);
            pending.Attempts++;
            pending.LastSent = DateTime.Now;
            _inflight.Add(pending);
            toSend.Add(pending);
          }
        }
      }

      foreach (var msg in toSend) {
        SendMessageImmediately(msg.Message);
      }
    }

    private bool HasConfigurationPending() {
      lock (_pendingMessageLock) {
        return _pendingQueue.Any(message => IsConfiguration(message.Message.MessageType)) ||
               _inflight.Any(message => IsConfiguration(message.Message.MessageType));
      }
    }


    private bool HasInflightCapacity() {
      lock (_pendingMessageLock) {
        return _inflight.Count < _maxInflight;
      }
    }


    /// <summary>
    /// The message each box kind sends from SendConfiguration: Configuration for I/O and DMX boxes,
    /// MultiNodeConfiguration for S-Bus boxes, MediaServerDescription for media and audio boxes.
    /// </summary>
    private static bool IsConfiguration(UdpPacketMessageType type) =>
      type is UdpPacketMessageType.Configuration or UdpPacketMessageType.MultiNodeConfiguration or UdpPacketMessageType.MediaServerDescription;

    /// <summary>
    /// True only while unconfigured and with no configuration message queued or in flight, so a new
    /// configuration waits until the old one is acknowledged or dropped.
    /// </summary>
    internal static bool ShouldScheduleConfiguration(bool clientConfigured, bool configurationPending) {
      return !clientConfigured && !configurationPending;
    }

    /// <summary>
    /// Any message from the box refreshes the heartbeat time and its discovery entry, including
    /// replies and unhandled types.
    /// </summary>
    public void HandleErcBoxMessage(UdpBoxMessage message) {
      _lastHeartBeatReceived = DateTime.UtcNow;
      _boxManager?.KeepDiscoveryAlive(HardwareId);

      switch (message.MessageType) {
        case UdpPacketMessageType.ResultOk:
        case UdpPacketMessageType.ResultCommand:
        case UdpPacketMessageType.NotAllowed:
          HandleControlMessage(message);
          break;
        case UdpPacketMessageType.ErcLink:
          if (_clientConfigured) {
            HandleUpdate(message);
          }
          break;
      }
    }

    /// <summary>
    /// Releases the in-flight entry with the reply's id. ResultCommand requeues it, while
    /// NotAllowed drops it. The first ResultOk to a configuration marks the box configured; outputs
    /// are then replayed and FlushCommands runs outside the lock. NotAllowed clears
    /// _clientConfigured whether or not an entry matched.
    /// </summary>
    private void HandleControlMessage(UdpBoxMessage message) {
      PendingMessage inflight = null;
      var configurationAcknowledged = false;
      var inflightReleased = false;

      lock (_pendingMessageLock) {
        inflight = _inflight.FirstOrDefault(m => m.Message.MessageId == message.MessageId);
        if (inflight != null) {
          _inflight.Remove(inflight);
          var releasedMessageType = inflight.Message.MessageType;

          if (message.MessageType == UdpPacketMessageType.ResultCommand) {
            RequeueNodeToBack(inflight);
          }

          if (IsConfiguration(releasedMessageType) && message.MessageType == UdpPacketMessageType.ResultOk) {
            if (!_clientConfigured) {
              _clientConfigured = true;
              configurationAcknowledged = true;
            }
          }

          inflightReleased = true;
        }
      }

      if (configurationAcknowledged) {
        SendAllOutputStates();
        FlushCommands();
      }

      if (inflightReleased) {
        TrySendNextPendingMessage();
      }

      if (message.MessageType == UdpPacketMessageType.NotAllowed) {
        Log.Information("Unconfigured received, clear _clientConfigured. BoxId: {BoxId}", HardwareId);
        _clientConfigured = false;
      }
    }

    public override void RequestStatus() {
      var message = new UdpBoxMessage {
        MessageType = UdpPacketMessageType.Status
      };

      SendMessage(message);
    }


    /// <summary>
    /// Configuration and heartbeat work need Connected or Disconnected and a free in-flight slot.
    /// Configuration takes precedence; otherwise the heartbeat is checked when the counter is zero
    /// and the counter is reloaded. Discovery and timeout handling run on every non-skipped tick.
    /// Exceptions are logged, not rethrown.
    /// </summary>
    public virtual void ConnectionTickLogic() {
      if (_heartBeatDownCounter > 0) {
        _heartBeatDownCounter--;
      }
      if (!_tickLogicBusy) {
        _tickLogicBusy = true;
        try {
          if (ConnectionState == DeviceConnectionState.Connected || ConnectionState == DeviceConnectionState.Disconnected) {
            if (HasInflightCapacity()) {
              var hasConfigurationPending = HasConfigurationPending();
              if (ShouldScheduleConfiguration(_clientConfigured, hasConfigurationPending)) {
                SendConfiguration();
              }
              else {
                if (_heartBeatDownCounter == 0) {
                  CheckHeartBeat();
                  _heartBeatDownCounter = _heartBeatMonitoringDivider;
                }
              }
            }
          }
          
          CheckIfDiscovered();
          ProcessPendingQueueTimeouts();
        }
        catch (Exception ex) {
          Log.Error(ex, "Connection tick logic failed for BoxId: {BoxId}", HardwareId);
        }
        finally {
          _tickLogicBusy = false;
        }
      }
    }

    /// <summary>
    /// An undiscovered box is Unknown. A discovered one stays Connected, or otherwise becomes
    /// Disconnected if started and Unknown if not.
    /// </summary>
    private void CheckIfDiscovered() {
      if (_boxManager.IsDiscovered(HardwareId)) {
        if (ConnectionState != DeviceConnectionState.Connected) {
          ConnectionState = _isStarted ? DeviceConnectionState.Disconnected : DeviceConnectionState.Unknown;
        }
      }
      else {
        ConnectionState = DeviceConnectionState.Unknown;
      }
    }

    /// <summary>
    /// With the last message at 10:00:00 and the default 3 s timeout, a check at 10:00:04 turns
    /// Connected into Disconnected and clears _clientConfigured. The MinValue start makes the first
    /// check expire. A Status request goes out every time, and any reply refreshes the time.
    /// </summary>
    private void CheckHeartBeat() {
      if (_lastHeartBeatReceived + _heartBeatFailTimeout < DateTime.UtcNow) {
        if (ConnectionState == DeviceConnectionState.Connected) {
          Log.Information("Heartbeat expired, clear _clientConfigured. BoxId: {BoxId}", HardwareId);
          _clientConfigured = false;
          ConnectionState = DeviceConnectionState.Disconnected;
        }

      }
      else {
        if (ConnectionState == DeviceConnectionState.Disconnected) {
          ConnectionState = DeviceConnectionState.Connected;
        }
      }
      UdpBoxMessage message = new UdpBoxMessage {
        MessageType = UdpPacketMessageType.Status
      };
      SendMessage(message);
    }

    /// <summary>
    /// Verarbeitet Timeout‑Überwachung, Retry‑Logik und nachrutschen von wartenden Nachrichten.
    /// </summary>
    private void ProcessPendingQueueTimeouts() {
      List<PendingMessage> toResend = new();

      bool needToSendNext = false;

      lock (_pendingMessageLock) {
        DateTime now = DateTime.Now;

        // Attempts already counts the first send, so with the default 5 a message goes out five
        // times in all, each after a 100 ms wait, before it is dropped and its slot refilled.
        // Requeued messages keep their count and resend with the same id.
        foreach (var message in _inflight.ToList()) {
          if (now - message.LastSent > _ackTimeout) {
            Log.Warning("Message {MessageType} (MsgId={MessageId}) timed out waiting for ACK", message.Message.MessageType, message.Message.MessageId);
            if (message.Attempts < _maxRetries) {
              message.Attempts++;
              message.LastSent = now;
              toResend.Add(message);
            }
            else {
              _inflight.Remove(message);
              needToSendNext = true;
              Log.Warning("Message {MessageType} (MsgId={MessageId}) exceeded max retries and will be dropped", message.Message.MessageType, message.Message.MessageId);
            }
          }
        }
      }

      foreach (var message in toResend) {
        SendMessageImmediately(message.Message);
      }

      if (needToSendNext) {
        TrySendNextPendingMessage();
      }
    }
  }
}
