/*
 * Manages external service connections by device id and connection id, and sends requests to those
 * devices. It raises events on client connection and on received responses.
 */
using System;
using Calvavio.CommandInterface;
using Calvavio.CommandInterface.Dtos;
using Calvavio.ErcControl.ExternalServices;

namespace Calvavio.ErcControl;

public interface IExternalServiceWebHub
{
    event EventHandler<ClientConnectedEventArgs> ClientConnected;
    event EventHandler<ResponseReceivedEventArgs> ResponseReceived;

    bool ConnectionExists(string deviceId);
    void HandleExternalResponse(DtoResponse response, string connectionId);
    void RegisterConnection(string deviceId, string connectionId);
    void UnregisterConnection(string connectionId);
    void SendRequest(DtoRequest request, string deviceId);
}
