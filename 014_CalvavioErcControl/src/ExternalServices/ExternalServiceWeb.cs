/*
 * Connects an external service driver to a web hub and picks out hub events by its Name. The
 * service is configured and asked for status at Start if its client is already connected, or on
 * connection if the module has started. Requests are forwarded only while the connection is marked
 * ready, and a failed send clears that mark until the client connects again. The hub handlers
 * attached in the constructor are detached in Dispose.
 */
using Calvavio.CommandInterface.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl.ErcBoxes;
using Calvavio.ErcControl.Services;
using Calvavio.Logging;
using System.Text.Json;

namespace Calvavio.ErcControl.ExternalServices {
  public class ExternalServiceWeb : ExternalServiceDriver {
    private readonly IExternalServiceWebHub _webConnection;
    private bool _moduleStarted = false;


    public ExternalServiceWeb(GameInfoService gameInfoService, IServerAddressesService serverAddressesService, IExternalServiceWebHub webConnection) : base(gameInfoService, serverAddressesService) {
      _webConnection = webConnection;
      _webConnection.ResponseReceived += WebConnection_ResponseReceived;
      _webConnection.ClientConnected += WebConnection_ClientConnected;
    }

    /// <summary>
    /// State becomes Disconnected, not Connected; configuration waits for Start if the module is
    /// not running yet.
    /// </summary>
    private void WebConnection_ClientConnected(object sender, ClientConnectedEventArgs e) {
      if (e.ExternalServiceName == Name) {
        ConnectionState = DeviceConnectionState.Disconnected;
        _connectedReadyForHeartBeat = true;
        if (_moduleStarted) {
          ConfigureService();
          RequestServiceStatus();
        }
      }
    }

    private void WebConnection_ResponseReceived(object sender, ResponseReceivedEventArgs e) {
      if (e.ExternalServiceName == Name) {
        HandleResponse(e.Response);
      }
    }


    public override void Start(IDriverStateHandler driverStateHandler, DeviceChannel[] channels) {
      base.Start(driverStateHandler, channels);
      _connectedReadyForHeartBeat = _webConnection.ConnectionExists(Name);
      if (_connectedReadyForHeartBeat) {
        ConnectionState = DeviceConnectionState.Disconnected;
        ConfigureService();
        RequestServiceStatus();
      }
      _moduleStarted = true;
    }

    public override void Stop() {
      base.Stop();
      _moduleStarted = false;
    }


    /// <summary>
    /// Requests are dropped silently while not ready.
    /// </summary>
    public override void SendMessage(DtoRequest dtoRequest) {
      if (_connectedReadyForHeartBeat) {
        try {
          _webConnection.SendRequest(dtoRequest, Name);
        }
        catch (Exception ex) {
          TraceLog.Error($"Exception sending request to external service (web). ExternalServiceName: {Name}, Exception: {ex.Message}");
          _connectedReadyForHeartBeat = false;
        }
      }
    }



    #region Dispose

    protected override void Dispose(bool disposing) {
      if (disposing) {
        _webConnection.ResponseReceived -= WebConnection_ResponseReceived;
        _webConnection.ClientConnected -= WebConnection_ClientConnected;
      }
      base.Dispose(disposing);
    }
    #endregion
  }
}
