/*
 * Links the service to the core's event hub through the SignalR connection it inherits. The
 * constructor routes incoming hub messages: core status updates the mode on the shared status
 * object, while service requests and mute settings go to the ApiConnectionService. The public
 * methods call hub methods to join groups, request the current core status, register the device id
 * and return service responses. Each of them catches and logs any failure instead of throwing, so
 * callers are never told that a call failed.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Calvavio.CommandInterface.Dtos;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcCoreWebClient;
using Calvavio.Logging;

namespace Calvavio.ErcAudioBox.Services
{
    public class EventHubConnector : HubConnector
    {
        private readonly string _deviceId;

        /// <summary>
        /// The status object is captured only by the status handler, and the device id is kept for
        /// later registration.
        /// </summary>
        public EventHubConnector(ApiConnectionService apiConnectionService, string deviceId, string url, AudioBoxStatus status) : base(url, true)
        {
            _deviceId = deviceId;

            _hubConnection.On<DtoErcCoreStatus>("NotifyErcStatus", coreStatus =>
            {
                status.SetCoreMode(coreStatus.ErcMode);
            });

            _hubConnection.On<DtoRequest>(nameof(ErcCoreHubFunctionNames.ExternalServiceRequest), async dtoRequest =>
            {
                await apiConnectionService.HandleRequestAsync(dtoRequest);
            });
            // This connector passes itself along with the mute override and mute exceptions, so
            // the receiving service gets the connector the message came in on.
            _hubConnection.On<bool>(nameof(ErcCoreHubFunctionNames.NotifyAudioMuteOverride), muted =>
            {
                apiConnectionService.HandleAudioMuteOverride(this, muted);
            });
            _hubConnection.On<string[]>(nameof(ErcCoreHubFunctionNames.NotifyAudioMuteExceptions), players =>
            {
                apiConnectionService.HandleAudioMuteExceptions(this, players);
            });
        }

        public async Task SubscribeCoreStatusAsync()
        {
            try
            {
                // The group is joined before the status request; if the join throws, the shared
                // try skips the request as well.
                await _hubConnection.InvokeAsync(nameof(ErcCoreHubFunctionNames.JoinGroup), "GameControllers");
                await _hubConnection.InvokeAsync(nameof(ErcCoreHubFunctionNames.RequestErcStatus));
            }
            catch (Exception e)
            {
                TraceLog.Error($"Exception in {nameof(EventHubConnector)}.{nameof(SubscribeCoreStatusAsync)}. Exception: " + e.Message);
            }
        }

        public async Task HandleExternalResponseAsync(DtoResponse dtoResponse)
        {
            try
            {
                await _hubConnection.InvokeAsync(nameof(ErcCoreHubFunctionNames.HandleExternalServiceReponse), dtoResponse);
            }
            catch (Exception e)
            {
                TraceLog.Error($"Exception in {nameof(EventHubConnector)}.{nameof(HandleExternalResponseAsync)}. Exception: " + e.Message);
            }
        }

        public async Task RegisterExternalServiceAsync()
        {
            try
            {
                // The device id sent is always the one given at construction.
                await _hubConnection.InvokeAsync(nameof(ErcCoreHubFunctionNames.RegisterExternalService), _deviceId);
            }
            catch (Exception e)
            {
                TraceLog.Error($"Exception in {nameof(EventHubConnector)}.{nameof(RegisterExternalServiceAsync)}. Exception: " + e.Message);
            }
        }

        public async Task JoinGroupExternalServicesAsync()
        {
            try
            {
                await _hubConnection.InvokeAsync(nameof(ErcCoreHubFunctionNames.JoinGroup), "ExternalServices");
            }
            catch (Exception e)
            {
                TraceLog.Error($"Exception in {nameof(EventHubConnector)}.{nameof(JoinGroupExternalServicesAsync)}. Exception: " + e.Message);
            }
        }
    }
}
