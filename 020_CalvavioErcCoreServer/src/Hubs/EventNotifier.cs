/*
 * Every notification becomes a deferred SignalR send written to an unbounded channel. One
 * background loop, started by StartAsync, awaits each send before taking the next, so callers
 * never block on the network. Notifications written before StartAsync wait in the channel and go
 * out once the loop runs. StopAsync completes the writer, which lets the loop drain what is queued
 * and end. Its task is returned so shutdown can await it. Anything written after that is dropped,
 * because TryWrite then returns false.
 */
using System.Threading.Channels;
using DtoRequest = Calvavio.CommandInterface.Dtos.DtoRequest;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl;
using Microsoft.AspNetCore.SignalR;
using Serilog;

namespace Calvavio.ErcCoreServer.Hubs;

/// <summary>
/// Sends the core's notifications to the hub clients, in the order they were raised: one queue,
/// one sender. A connection id sends to that connection only; otherwise status goes to the group
/// "GameControllers", logic log lines to "DebugGroup" and external service calls to
/// "ExternalServices".
/// </summary>
public sealed class EventNotifier(IHubContext<EventHub> hubContext) : IEventNotifier
{
    public const string GameControllersGroup = "GameControllers";
    public const string DebugGroup = "DebugGroup";
    public const string ExternalServicesGroup = "ExternalServices";

    /// <summary>
    /// SingleReader matches the single send loop. Because the channel is unbounded, TryWrite fails
    /// only after completion, never because of load.
    /// </summary>
    private readonly Channel<Func<Task>> _queue = Channel.CreateUnbounded<Func<Task>>(new UnboundedChannelOptions { SingleReader = true });
    private Task? _sender;

    public Task StartAsync()
    {
        // ??= makes a second StartAsync a no-op while a loop exists. The loop runs on the thread
        // pool, so the start returns at once.
        _sender ??= Task.Run(SendLoopAsync);
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        // TryComplete tolerates repeated stops. Returning _sender lets the caller await the drain,
        // and a completed task comes back if the loop never started.
        _queue.Writer.TryComplete();
        return _sender ?? Task.CompletedTask;
    }

    public void AquireExternalServices() =>
        Send(null, ExternalServicesGroup, nameof(HubNotifications.AquireExternalServices));

    public void NotifyDataPoint(DtoDataPointStatus dataPointStatus, string? connectionId = null) =>
        Send(connectionId, GameControllersGroup, nameof(HubNotifications.NotifyDataPoint), dataPointStatus);

    public void NotifyBoxDiscoveryChange(string? connectionId = null) =>
        Send(connectionId, GameControllersGroup, nameof(HubNotifications.NotifyBoxDiscoveryChange));

    public void NotifyErcStatus(DtoErcCoreStatus coreStatus, string? connectionId = null) =>
        Send(connectionId, GameControllersGroup, nameof(HubNotifications.NotifyErcStatus), coreStatus);

    public void NotifyGameInfo(DtoGameInfo gameInfo, string? connectionId = null) =>
        Send(connectionId, GameControllersGroup, nameof(HubNotifications.NotifyGameInfo), gameInfo);

    public void NotifyUnreadyConditions(DtoUnreadyCondition[] unreadyConditions, string? connectionId = null) =>
        Send(connectionId, GameControllersGroup, nameof(HubNotifications.NotifyUnreadyConditions), unreadyConditions);

    public void NotifyConfigFinished() =>
        Send(null, GameControllersGroup, nameof(HubNotifications.NotifyConfigFinished));

    public void NotifyGameHostQuickControl(string quickControlId) =>
        Send(null, GameControllersGroup, nameof(HubNotifications.NotifyGameHostQuickControl), quickControlId);

    public void NotifyTaskState(DtoTaskStatus taskStatus, string? connectionId = null) =>
        Send(connectionId, GameControllersGroup, nameof(HubNotifications.NotifyTaskState), taskStatus);

    public void SendExternalServiceRequest(DtoRequest dtoRequest, string connectionId) =>
        Send(connectionId, ExternalServicesGroup, nameof(HubNotifications.ExternalServiceRequest), dtoRequest);

    public void SendLogicLogMessage(DtoLogicLogMessage dtoLogMessage) =>
        Send(null, DebugGroup, nameof(HubNotifications.LogicLogMessage), dtoLogMessage);

    /// <summary>Sends to the given connections (used for the audio mute messages).</summary>
    public void SendToConnections(IReadOnlyList<string> connectionIds, string method, object? argument) =>
        _queue.Writer.TryWrite(() => hubContext.Clients.Clients(connectionIds).SendAsync(method, argument));

    private void Send(string? connectionId, string group, string method, params object?[] arguments)
    {
        // The target proxy is resolved when the notification is raised. The choice between the
        // connection and the group is fixed then, not at send time.
        IClientProxy target = connectionId != null ? hubContext.Clients.Client(connectionId) : hubContext.Clients.Group(group);
        _queue.Writer.TryWrite(() => target.SendCoreAsync(method, arguments));
    }

    private async Task SendLoopAsync()
    {
        await foreach (var send in _queue.Reader.ReadAllAsync())
        {
            try
            {
                // Each send is awaited, so the next notification starts only after this one has
                // finished.
                await send();
            }
            catch (Exception ex)
            {
                // A failed send is only logged as a warning, and the loop carries on with the next
                // notification rather than ending.
                Log.Warning("Hub notification failed: {Error}", ex.Message);
            }
        }
    }
}
