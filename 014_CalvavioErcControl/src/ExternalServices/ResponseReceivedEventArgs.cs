/*
 * Event data pairing a response with the name of the external service it came from.
 */
using Calvavio.CommandInterface.Dtos;

namespace Calvavio.ErcControl.ExternalServices {
  public class ResponseReceivedEventArgs : EventArgs {
    public string ExternalServiceName { get; set; }
    public DtoResponse Response { get; set; }
  }
}
