/*
 * Holds the device identifier carried in a web request or response.
 */
namespace Calvavio.ErcCoreServer.Models
{
    public class ExternalServiceWebModel
    {
        public string DeviceId {  get; set; }
    }
}
