/*
 * Links this device to a SignalR hub through the HubConnector base class. Incoming NotifyErcStatus
 * messages update the core mode on the AudioBoxStatus passed in, so that status object is shared
 * with whoever created the connector. Incoming ExternalServiceRequest messages are handed to
 * ApiConnectionService. The outgoing methods join hub groups, request the current status, register
 * this device id and send responses back. Each outgoing method catches any exception, logs only
 * its message and returns normally, so callers never see hub failures.
 */
using System.Threading.Tasks;

using Microsoft.AspNetCore.SignalR.Client;
using Calvavio.CommandInterface.Dtos;
using Calvavio.CommandInterface.Enums;
using Calvavio.CommandInterface.Identifiers;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcCoreWebClient;
using Calvavio.Logging;

namespace Calvavio.ErcAudioBox.Services;

public class EventHubConnector : HubConnector
{
    private readonly string _deviceId;

    public EventHubConnector(ApiConnectionService apiConnectionService, string deviceId, string url,
        AudioBoxStatus status)
        : base(url, true)
    {
        _deviceId = deviceId;
        _hubConnection.On<DtoErcCoreStatus>("NotifyErcStatus",
            coreStatus => { status.SetCoreMode(coreStatus.ErcMode); });
        _hubConnection.On<DtoRequest>("ExternalServiceRequest",
            async dtoRequest => { await apiConnectionService.HandleRequestAsync(dtoRequest); });
    }

    public async Task SubscribeCoreStatusAsync()
    {
        try
        {
            // Joins GameControllers first and then asks for the current status; if the join
            // throws, the status request is skipped and only the error is logged.
            await _hubConnection.InvokeAsync("JoinGroup", "GameControllers");
            await _hubConnection.InvokeAsync("RequestErcStatus");
        }
        catch (Exception exception)
        {
            TraceLog.Error("Exception in EventHubConnector.SubscribeCoreStatusAsync. Exception: " + exception.Message);
        }
    }

    public async Task HandleExternalResponseAsync(DtoResponse dtoResponse)
    {
        try
        {
            await _hubConnection.InvokeAsync("HandleExternalServiceReponse", dtoResponse);
        }
        catch (Exception exception)
        {
            TraceLog.Error("Exception in EventHubConnector.HandleExternalResponseAsync. Exception: " +
                           exception.Message);
        }
    }

    public async Task RegisterExternalServiceAsync()
    {
        try
        {
            // Registers under the device id given to the constructor.
            await _hubConnection.InvokeAsync("RegisterExternalService", _deviceId);
        }
        catch (Exception exception)
        {
            TraceLog.Error("Exception in EventHubConnector.RegisterExternalServiceAsync. Exception: " +
                           exception.Message);
        }
    }

    public async Task JoinGroupExternalServicesAsync()
    {
        try
        {
            await _hubConnection.InvokeAsync("JoinGroup", "ExternalServices");
        }
        catch (Exception exception)
        {
            TraceLog.Error("Exception in EventHubConnector.JoinGroupExternalServicesAsync. Exception: " +
                           exception.Message);
        }
    }
}
