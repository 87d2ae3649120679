/*
 * Turns an IP address into a PNG QR code that encodes the Prepper page URL on that address and the
 * server's current port. The caller owns the returned stream and must dispose it.
 */
using QRCoder;
using Calvavio.ErcCoreServer.Types;
using System.IO;
using System;
using Calvavio.ErcControl;

namespace Calvavio.ErcCoreServer.Services
{
    public class QrCodeService : IQrCodeService
    {
        IServerAddressesService _serverAddressesService;
        public QrCodeService(IServerAddressesService _serverAddressesService)
        {
            this._serverAddressesService = _serverAddressesService;
        }
        public Stream GetPrepperUrlFromIpAddress(string ipAddress)
        {
            // Blank input is rejected as a bad request before the try block, so it is not
            // rewrapped as an internal error.
            if (string.IsNullOrWhiteSpace(ipAddress))
                throw new ServiceException(ServiceResult.BadRequest, "IPAddress is required to generate a QR Code.");

            try
            {
                // The port comes from ServerAddressesService and reads 0 until the host has
                // started.
                string preperRelativeUrl = $"http://{ipAddress}:{this._serverAddressesService.Port}/Prepper";

                using (var qrGenerator = new QRCodeGenerator())
                {
                    using var qrCodeData = qrGenerator.CreateQrCode(preperRelativeUrl, QRCodeGenerator.ECCLevel.Q);
                    using (var qrCodeImagePlain = new PngByteQRCode(qrCodeData))
                    {
                        // Each QR module is drawn as 20 pixels.
                        byte[] qrCodeImage = qrCodeImagePlain.GetGraphic(20, true);
                        var ms = new MemoryStream(qrCodeImage);
                        ms.Position = 0;
                        return ms;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ServiceException(ServiceResult.InternalError, "Exception generating QR Code.", ex);
            }
        }
    }
}
