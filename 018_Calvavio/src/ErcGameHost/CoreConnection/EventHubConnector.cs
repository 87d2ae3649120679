/*
 * The Game Host's client of the core's event hub ("{core}/EventHub", role "GameHost"). Messages
 * from the core go to RoomManager, which applies them on the thread that created it (the UI
 * thread in the program). Calls to the core are logged and swallowed when they fail, like the
 * Designer's connector.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcCoreWebClient;
using Calvavio.Logging;

namespace Calvavio.ErcGameHost.CoreConnection;

internal class EventHubConnector : HubConnector
{
    public EventHubConnector(string url) : base(url, true, "GameHost")
    {
        _hubConnection.On<DtoGameInfo>(ErcCoreHubFunctionNames.NotifyGameInfo,
            gameInfo => RoomManager.Instance.Post(() => RoomManager.Instance.SetGameInfo(gameInfo)));
        _hubConnection.On<DtoTaskStatus>(ErcCoreHubFunctionNames.NotifyTaskState,
            taskStatus => RoomManager.Instance.Post(() => RoomManager.Instance.SetTaskState(taskStatus)));
        _hubConnection.On<DtoErcCoreStatus>(ErcCoreHubFunctionNames.NotifyErcStatus,
            coreStatus => RoomManager.Instance.Post(() => RoomManager.Instance.SetCoreStatus(coreStatus)));
        _hubConnection.On<DtoDataPointStatus>(ErcCoreHubFunctionNames.NotifyDataPoint,
            dataPoint => RoomManager.Instance.Post(() => RoomManager.Instance.SetDataPoint(dataPoint)));
        _hubConnection.On(ErcCoreHubFunctionNames.NotifyConfigFinished,
            () => RoomManager.Instance.Post(async () => await RoomManager.Instance.LoadConfigurationAsync()));
        // A quick control whose command is a Game Host control, fired in the core (hardware condition
        // or a box button), runs here.
        _hubConnection.On<string>(nameof(HubNotifications.NotifyGameHostQuickControl),
            quickControlId => RoomManager.Instance.Post(async () => await Services.GameHostControlService.Instance.ExecuteAsync(quickControlId)));
    }

    private async Task InvokeAsync(string method, params object?[] arguments)
    {
        try
        {
            await _hubConnection.InvokeCoreAsync(method, arguments);
        }
        catch (Exception ex)
        {
            TraceLog.Error($"Exception in EventHubConnector.{method}. Exception: {ex.Message}");
        }
    }

    public Task JoinGroup(string groupName) => InvokeAsync(ErcCoreHubFunctionNames.JoinGroup, groupName);

    public Task RequestErcStatus() => InvokeAsync(ErcCoreHubFunctionNames.RequestErcStatus);

    public Task RequestGameInfo() => InvokeAsync(ErcCoreHubFunctionNames.RequestGameInfo);

    public Task RequestTaskStatus() => InvokeAsync(ErcCoreHubFunctionNames.RequestTaskStatus);

    public Task RequestDataPoints() => InvokeAsync(ErcCoreHubFunctionNames.RequestDataPoints);

    public Task EnqueueAction(string id, ActionType actionType, DtoTypedAttribute[]? attributeList = null) =>
        InvokeAsync(ErcCoreHubFunctionNames.EnqueueAction, id, actionType.ToString(), attributeList);

    public Task InvokeCommand(string id, CommandType commandType, DtoTypedAttribute[]? attributeList) =>
        InvokeAsync(ErcCoreHubFunctionNames.InvokeCommand, id, commandType.ToString(), attributeList);

    public Task InvokeQuickControlAsync(string quickControlId) => InvokeAsync("InvokeQuickControl", quickControlId);

    public Task SetMicrophoneAsync(string? pressId, string? destinationId, bool open) =>
        InvokeAsync("SetMicrophone", pressId, destinationId, open);
}
