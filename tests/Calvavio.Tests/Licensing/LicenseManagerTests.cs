using System.Text;
using Calvavio.Licensing.Common.JsonObjects;
using Calvavio.Licensing.LicenseManager.Enums;
using DeviceId;
using Newtonsoft.Json;

namespace Calvavio.Tests.Licensing;

public class LicenseManagerTests
{
    // The recipe LicenseManager binds a certificate to.
    private static string ThisMachine() => new DeviceIdBuilder()
        .OnWindows(b => b.AddMachineName())
        .OnLinux(l => l.AddCpuInfo().AddMotherboardSerialNumber().AddSystemDriveSerialNumber().AddProductUuid())
        .ToString();

    // No signing key is at hand, so every License.json here carries a signature that does not
    // verify; the check refuses each before the hardware ID or the expiry could count.
    [Theory]
    [InlineData(false, 30)]  // only the signature is wrong
    [InlineData(true, 30)]   // another machine's hardware ID
    [InlineData(false, -1)]  // expired
    public async Task RefusesCertificate(bool otherMachine, int expiresInDays)
    {
        var dir = Directory.CreateTempSubdirectory("erc-license-").FullName;
        try
        {
            var payload = JsonConvert.SerializeObject(new CertificatePayload
            {
                LicenseKey = "TEST-KEY",
                HardwareId = otherMachine ? "other-machine" : ThisMachine(),
                Expires = DateTime.UtcNow.AddDays(expiresInDays)
            });
            var forged = Convert.ToBase64String(new byte[128].Select((_, i) => (byte)i).ToArray());
            await File.WriteAllTextAsync(Path.Combine(dir, "License.json"), JsonConvert.SerializeObject(new CertificateObject
            {
                Certificate = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)),
                Signature = Convert.ToBase64String(Encoding.UTF8.GetBytes(forged))
            }));

            // The background renewal goes to a closed loopback port.
            var manager = new Calvavio.Licensing.LicenseManager.LicenseManager(dir, "http://127.0.0.1:9");
            var result = await manager.GetLicenseInfoFromCertificateAsync();

            Assert.False(result.IsSuccess);
            Assert.Equal(ValidationError.InvalidSignature, result.ErrorCode);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
