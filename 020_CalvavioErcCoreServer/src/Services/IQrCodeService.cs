namespace Calvavio.ErcCoreServer.Services
{
    public interface IQrCodeService
    {
        /// <summary>
        /// Erzeugt den SVG-String für den QR-Code und die Verlinkung auf dem Timerboard
        /// </summary>
        Stream GetPrepperUrlFromIpAddress(string ipAddress);
    }
}
