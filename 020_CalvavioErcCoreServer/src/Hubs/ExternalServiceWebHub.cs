/*
 * Keeps a map from device id to the SignalR connection serving it. RegisterConnection fills the
 * map, and UnregisterConnection clears it per connection. SendRequest looks a device up there and
 * hands the request to EventNotifier. HandleExternalResponse raises ResponseReceived once for each
 * device id bound to the answering connection. The mute state (enrolled devices, each device's
 * excluded player names, and the override flag) sits under one lock, so a registering device is
 * sent a consistent pair of exceptions and override. All mute messages go through
 * EventNotifier.SendToConnections and share its queue order.
 */
using System.Collections.Concurrent;
using Calvavio.CommandInterface.Dtos;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl;
using Calvavio.ErcControl.ExternalServices;
using Serilog;

namespace Calvavio.ErcCoreServer.Hubs;

/// <summary>
/// External services (audio and media boxes) that reach the core over the event hub: which
/// connection serves which device id, requests to a device and its responses, and the audio mute
/// override with the players each device keeps audible.
/// </summary>
public sealed class ExternalServiceWebHub(EventNotifier notifier) : IExternalServiceWebHub
{
    /// <summary>
    /// Keyed by device id. A new registration for a device replaces its old connection, and one
    /// connection may serve several device ids.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _connections = new();
    private readonly Lock _muteSync = new();
    private HashSet<string> _muteDevices = [];
    private Dictionary<string, string[]> _muteExceptions = [];
    private bool _muted;

    public event EventHandler<ClientConnectedEventArgs> ClientConnected;

    public event EventHandler<ResponseReceivedEventArgs> ResponseReceived;

    public bool ConnectionExists(string deviceId) => _connections.ContainsKey(deviceId);

    public void HandleExternalResponse(DtoResponse response, string connectionId)
    {
        // Snapshotting with ToArray keeps the loop independent of handlers that change
        // registrations. A connection with no device raises no event.
        foreach (var deviceId in _connections.Where(c => c.Value == connectionId).Select(c => c.Key).ToArray())
        {
            ResponseReceived?.Invoke(this, new ResponseReceivedEventArgs { ExternalServiceName = deviceId, Response = response });
        }
    }

    public void RegisterConnection(string deviceId, string connectionId)
    {
        // The map is updated before ClientConnected is raised, so handlers can already reach the
        // device through SendRequest.
        _connections[deviceId] = connectionId;
        Log.Information("External service {DeviceId} connected ({ConnectionId})", deviceId, connectionId);
        ClientConnected?.Invoke(this, new ClientConnectedEventArgs { ExternalServiceName = deviceId });
        lock (_muteSync)
        {
            if (_muteDevices.Contains(deviceId))
            {
                // Only enrolled mute devices are told. Exceptions are queued before the override,
                // and a device without an entry gets an empty list.
                notifier.SendToConnections([connectionId], EventHub.NotifyAudioMuteExceptions, _muteExceptions.GetValueOrDefault(deviceId, []));
                notifier.SendToConnections([connectionId], EventHub.NotifyAudioMuteOverride, _muted);
            }
        }
    }

    public void UnregisterConnection(string connectionId)
    {
        // TryRemove with the whole pair removes an entry only while it still maps to this
        // connection. A device that has already re-registered elsewhere keeps its new connection.
        foreach (var entry in _connections.Where(c => c.Value == connectionId).ToArray())
        {
            _connections.TryRemove(entry);
        }
    }

    public void SendRequest(DtoRequest request, string deviceId)
    {
        if (!_connections.TryGetValue(deviceId, out var connectionId))
        {
            throw new ExternalServiceWebException($"External service {deviceId} is not connected.");
        }
        notifier.SendExternalServiceRequest(request, connectionId);
    }

    public void ConfigureAudioMuteDevices(IEnumerable<string> deviceIds)
    {
        lock (_muteSync)
        {
            // Replaces the set whole and sends nothing. Devices learn their state at their next
            // registration or at the next exceptions or override change.
            _muteDevices = deviceIds.ToHashSet();
        }
    }

    /// <summary>
    /// For each device, the names of its channels that hold an audio player smart object listed as
    /// excluded from the audio mute; sent to the devices that are connected now.
    /// </summary>
    public void ConfigureAudioMuteExceptions(ResourceConfiguration resources, CfgEmergencyOutputs emergencyOutputs)
    {
        // Player ids compare case-insensitively. A null emergency configuration or list means no
        // exclusions.
        var excluded = (emergencyOutputs?.AudioMuteExcludedPlayers ?? []).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var exceptions = new Dictionary<string, string[]>();
        foreach (var device in resources?.Devices ?? [])
        {
            // Every device gets an entry, possibly empty. Example: device D1 has channel C1 named
            // Music, and an AudioPlayer object P1 on D1 uses C1. If P1 is listed as p1, D1 maps to
            // ["Music"]. Players whose channel is not found or has an empty name are dropped.
            exceptions[device.Id] = (resources.ExternalObjects ?? [])
                .Where(a => a.ObjectType == SmartObjectType.AudioPlayer && a.DeviceId == device.Id && excluded.Contains(a.Id))
                .Select(a => device.Channels.FirstOrDefault(c => c.Id == a.ChannelId)?.ExternalObjectName)
                .Where(name => !string.IsNullOrEmpty(name))
                .ToArray();
        }
        lock (_muteSync)
        {
            _muteExceptions = exceptions;
            foreach (var deviceId in _muteDevices)
            {
                // Only devices that are both enrolled and connected now are told. The others
                // receive the list when they register.
                if (_connections.TryGetValue(deviceId, out var connectionId))
                {
                    notifier.SendToConnections([connectionId], EventHub.NotifyAudioMuteExceptions, exceptions.GetValueOrDefault(deviceId, []));
                }
            }
        }
    }

    public void SetAudioMuteOverride(bool muted)
    {
        lock (_muteSync)
        {
            _muted = muted;
            // The flag is stored even when no device is connected, so later registrations receive
            // it. One message goes to all matching connections together.
            var connectionIds = _muteDevices.Where(_connections.ContainsKey).Select(id => _connections[id]).ToArray();
            if (connectionIds.Length > 0)
            {
                notifier.SendToConnections(connectionIds, EventHub.NotifyAudioMuteOverride, muted);
            }
        }
    }
}
