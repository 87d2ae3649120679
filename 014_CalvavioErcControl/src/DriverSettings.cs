/*
 * Holds the identity and connection values passed to DriverBase.Initialize, which copies
 * HardwareId from them.
 */
namespace Calvavio.ErcControl
{
    public class DriverSettings
    {
        public string? HardwareId { get; set; }
        public int HardwareVersion { get; set; }
        public string? SerialPort { get; set; }
        public string? ApiKey { get; set; }
        public string? IpAddress { get; set; }
        public int Port { get; set; }
        public int NumericId { get; set; }
    }
}
