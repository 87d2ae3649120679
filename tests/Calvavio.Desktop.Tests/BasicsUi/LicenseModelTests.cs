/*
 * Feeds license DTOs into LicenseModel and builds a LicensePresentation to check the messages,
 * flags and user action the UI shows. One model can take several updates in turn, and each
 * assertion reads the state the last call left behind.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ErcBasicsUi.Models;
using Calvavio.ErcCoreWebClient;

namespace Calvavio.Desktop.Tests.BasicsUi;

public class LicenseModelTests
{
    [Fact]
    public void OfflineCertificateCloseToExpiry_WarnsAndOffersOfflineRenewal()
    {
        var model = new LicenseModel();
        model.UpdateFromDto(new DtoLicenseInfo
        {
            CertificateKind = "offline", LicenseActive = true,
            ExpiryTime = DateTimeOffset.UtcNow.AddDays(2.3), RequestedUserAction = "RenewCertificate", CurrentError = "NoError"
        });

        Assert.Equal("Certificate expires in 3 days.", model.ShortMessage);
        Assert.Equal("Renew this certificate manually before it expires.", model.LongMessage);
        Assert.Equal(CertificateUserAction.RenewCertificate, model.RequestedUserAction);
        Assert.True(model.ShowOfflineRenewal && model.ShowCertificateWarning && !model.ShowCertificateSuccess && !model.ShowEmergency);
        Assert.Equal(model.ExpiryWarning, model.AttentionMessage);
    }

    [Fact]
    public void InactiveLicense_ShowsTheErrorAndAnUnknownErrorNameReadsAsNoError()
    {
        var model = new LicenseModel();
        model.UpdateFromDto(new DtoLicenseInfo { LicenseActive = false, CurrentError = "CertificateExpired" });
        Assert.Equal(("License certificate expired", CertificateErrorType.CertificateExpired), (model.ShortMessage, model.CurrentError));
        Assert.True(model.ShowEmergency && model.ShowCertificateError);
        // When the license is inactive, the attention text is the short message and the long
        // message joined by a space.
        Assert.Equal(model.ShortMessage + " " + model.LongMessage, model.AttentionMessage);

        // An error name that is not a CertificateErrorType member reads as NoError, while the
        // inactive license still gets a general invalid message.
        model.UpdateFromDto(new DtoLicenseInfo { LicenseActive = false, CurrentError = "NotAName" });
        Assert.Equal(("License certificate is not valid", CertificateErrorType.NoError), (model.ShortMessage, model.CurrentError));

        model.MarkUnavailable();
        Assert.Equal("License status unavailable", model.ShortMessage);
        Assert.False(model.ShowEmergency || model.ShowCertificateError);
    }

    [Fact]
    public void AttentionFromServer_ReplacesTitleAndGuidanceOfAnActiveLicense()
    {
        var now = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // An expiry exactly two days after the given now shows as 2 days. The server's attention
        // text replaces both the title and the guidance, and an online certificate gets no offline
        // renewal offer.
        var p = LicensePresentation.Create(true, true, "online", now.AddDays(2), "NoError", "Check the Cloud link.", now);
        Assert.Equal(("Certificate renewal needs attention", "Check the Cloud link.", "Certificate expires in 2 days."),
            (p.Title, p.Guidance, p.ExpiryWarning));
        Assert.False(p.ShowOfflineRenewal);
    }
}
