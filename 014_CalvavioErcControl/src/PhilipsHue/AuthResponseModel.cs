/*
 * Holds the result of a bridge authentication: a success flag, the bridge identity, its address
 * and two keys.
 */
namespace Calvavio.ErcControl.PhilipsHue;

public class AuthResponseModel
{
    public bool Success { get; set; }

    public string BridgeId { get; set; }

    public string IpAddress { get; set; }

    public string ApiKey { get; set; }

    public string ClientKey { get; set; }

    public AuthResponseModel() { }
}
