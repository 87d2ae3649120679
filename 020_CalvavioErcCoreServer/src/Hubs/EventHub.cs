using Calvavio.CommandInterface.Dtos;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl;
using Calvavio.ErcCoreServer.Services;
using Microsoft.AspNetCore.SignalR;
using Serilog;

namespace Calvavio.ErcCoreServer.Hubs;

/// <summary>
/// The core's SignalR hub at "/EventHub". Clients join their groups, ask for the current status
/// (answered to the asking connection), enqueue actions for the logics, invoke commands on
/// resources, and external services register and answer here. The client's role comes as the
/// query parameter "role".
/// </summary>
public class EventHub(ErcCoreService ercCore, IEventNotifier eventNotifier, IExternalServiceWebHub externalServices) : Hub
{
    public const string NotifyAudioMuteOverride = nameof(NotifyAudioMuteOverride);
    public const string NotifyAudioMuteExceptions = nameof(NotifyAudioMuteExceptions);

    public override Task OnConnectedAsync()
    {
        string? role = Context.GetHttpContext()?.Request.Query["role"];
        Context.Items["role"] = role;
        Log.Information("Hub client connected. ConnectionId: {ConnectionId}, Role: {Role}", Context.ConnectionId, role);
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        externalServices.UnregisterConnection(Context.ConnectionId);
        ercCore.DisconnectMicrophone(Context.ConnectionId);
        Log.Information("Hub client disconnected. ConnectionId: {ConnectionId}", Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }

    public Task JoinGroup(string groupName) => Groups.AddToGroupAsync(Context.ConnectionId, groupName);

    public void RequestErcStatus() => eventNotifier.NotifyErcStatus(ercCore.GetStatus(), Context.ConnectionId);

    public void RequestGameInfo() => ercCore.RequestGameInfo(Context.ConnectionId);

    public void RequestDataPoints() => ercCore.RequestDataPoints(Context.ConnectionId);

    public void RequestTaskStatus() => ercCore.RequestTaskStatus(Context.ConnectionId);

    public void EnqueueAction(string objectId, string actionType, DtoTypedAttribute[]? attributes) =>
        ercCore.EnqueueAction(objectId, ParseName<ActionType>(actionType), attributes);

    public void InvokeCommand(string objectId, string commandType, DtoTypedAttribute[]? attributes) =>
        ercCore.InvokeCommand(objectId, ParseName<CommandType>(commandType), attributes);

    public void RegisterExternalService(string deviceId) => externalServices.RegisterConnection(deviceId, Context.ConnectionId);

    public void HandleExternalServiceReponse(DtoResponse response) => externalServices.HandleExternalResponse(response, Context.ConnectionId);

    /// <summary>Game Host: runs a quick control (QuickControlManager, InvokeQuickControl).</summary>
    public void InvokeQuickControl(string quickControlId) =>
        ercCore.EnqueueAction("QuickControlManager", ActionType.InvokeQuickControl, [DtoTypedAttribute.FromValue("QuickControlId", quickControlId)]);

    /// <summary>Game Host: opens or releases the operator microphone for this connection.</summary>
    public Task SetMicrophone(string? pressId, string? destinationId, bool open) =>
        ercCore.SetMicrophoneAsync(Context.ConnectionId, pressId, destinationId, open);

    private static T ParseName<T>(string name) where T : struct, Enum =>
        Enum.TryParse<T>(name, out var value) ? value : throw new HubException($"Unknown {typeof(T).Name} '{name}'.");
}
