/*
 * Keeps a MediaBoxStatus in step with the Core over a hub connection. Each NotifyErcStatus message
 * updates the core mode, and each connection state change is written as the control text. Every
 * time the state becomes Connected, it joins the GameControllers group and then asks for the
 * current status.
 */
using System;
using Microsoft.AspNetCore.SignalR.Client;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcCoreWebClient;
using Serilog;
using HubConnectionState = Calvavio.ErcCoreWebClient.HubConnectionState;

namespace Calvavio.ErcMediaBox.Services
{
    public sealed class CoreStatusHubConnector : HubConnector
    {
        public CoreStatusHubConnector(string url, MediaBoxStatus status) : base(url, true)
        {
            _hubConnection.On<DtoErcCoreStatus>("NotifyErcStatus", dto =>
            {
                status.SetCoreMode(dto.ErcMode);
            });

            base.OnConnectionStateChanged += async e =>
            {
                status.SetControl(e.ConnectionState.ToString());
                if(e.ConnectionState == HubConnectionState.Connected)
                {
                    try
                    {
                        await _hubConnection.InvokeAsync("JoinGroup", "GameControllers");
                        await _hubConnection.InvokeAsync("RequestErcStatus");
                    }
                    catch(Exception ex)
                    {
                        // The failure is logged and not rethrown, so this state change ends
                        // quietly and the core mode changes only when a NotifyErcStatus message
                        // arrives.
                        Log.Warning(ex, "Could not subscribe to Core operational status");
                    }
                }
            };
        }
    }
}
