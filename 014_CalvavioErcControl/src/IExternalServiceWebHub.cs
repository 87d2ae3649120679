/*
 * Tracks which connection serves each external device id and sends requests to a device by its id.
 * Responses come back through HandleExternalResponse and are surfaced with the ResponseReceived
 * event. Connections are registered by device id but removed by connection id alone. Audio muting
 * is set up from a list of devices, with exceptions drawn from the resource and emergency output
 * configuration, and can be overridden.
 */
using Calvavio.CommandInterface.Dtos;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcControl.ExternalServices;
using System;
using System.Collections.Generic;

namespace Calvavio.ErcControl
{
    public interface IExternalServiceWebHub
    {
        event EventHandler<ClientConnectedEventArgs> ClientConnected;

        event EventHandler<ResponseReceivedEventArgs> ResponseReceived;

        bool ConnectionExists(string deviceId);

        void HandleExternalResponse(DtoResponse response, string connectionId);

        void RegisterConnection(string deviceId, string connectionId);

        void UnregisterConnection(string connectionId);

        void SendRequest(DtoRequest request, string deviceId);

        void ConfigureAudioMuteDevices(IEnumerable<string> deviceIds);

        void ConfigureAudioMuteExceptions(ResourceConfiguration resources, CfgEmergencyOutputs emergencyOutputs);

        void SetAudioMuteOverride(bool muted);
    }
}
