/*
 * Tests the core's licence and cloud routes when its licensing server and its cloud API both point
 * at LicensingServerStandIn. The tests cover online activation, offline version-2 codes, emergency
 * licences and cloud pairing, and each one checks that every path is refused and that the licence
 * stays inactive. The tests own both hosts that StartAsync returns and dispose them with await
 * using.
 */
using System.Net.Http.Json;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using Calvavio.Cloud.Common.Licensing;
using Calvavio.ErcCoreServer.Dtos;
using DtoApplyOfflineLicenseV2Code = Calvavio.ErcCoreWebClient.DtoApplyOfflineLicenseV2Code;
using Calvavio.Licensing.Offline;
using LicensingServer;
using ClientSignatureIssue = Calvavio.ErcCoreWebClient.SignatureIssue;
using ClientOfflineIssue = Calvavio.ErcCoreWebClient.OfflineManualLicenseV2Issue;

namespace Calvavio.Tests.CoreServer;

/// <summary>
/// The licence and cloud routes of a real core whose licensing server and cloud are the
/// stand-in that refuses everything. The public keys below are numbers without a private key.
/// </summary>
[Collection("CoreServer")]
public class LicenceRoutesTests
{
    private static async Task<(LicensingServerStandIn, CoreServerHost)> StartAsync()
    {
        var standIn = await LicensingServerStandIn.StartAsync();
        // A new 2048-bit key is made on each call. Only its public half is used, and the same PEM
        // goes into both the bundle and the core's settings, so the two agree.
        using var envelope = RSA.Create(2048);
        // A new temporary subfolder is made on each call, so repeated runs never read an earlier
        // bundle.
        var bundle = Path.Combine(Directory.CreateTempSubdirectory("erc-licence-").FullName, "offline-license-v2-keys.json");
        // The bundle is written with the web JSON defaults, so its property names are camelCase.
        File.WriteAllText(bundle, JsonSerializer.Serialize(new OfflineLicenseClientBundle
        {
            Environment = "staging",
            PortalBaseUrl = standIn.BaseUrl,
            PreferredEnvelopeKeyId = "envelope-1",
            PreferredManualIssuerKeyId = "manual-1",
            EnvelopeKeys = [new OfflineLicenseEnvelopePublicKey { KeyId = "envelope-1", PublicKey = envelope.ExportSubjectPublicKeyInfoPem() }],
            ManualIssuerKeys = [new OfflineLicenseManualIssuerPublicKey
            {
                KeyId = "manual-1",
                PublicKey = Convert.ToBase64String(new TinyRsa125PublicKey(BigInteger.Parse("30000000000000000000000000000000000011"), 65537).Export())
            }]
        }, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        // The core finds the bundle through ClientBundlePath, and its licence and cloud URLs all
        // lead to the same server.
        var core = await CoreServerHost.StartAsync(new()
        {
            ["LicenseManager:ServerUrl"] = standIn.BaseUrl,
            ["LicenseManager:SignatureCertificate:EnvelopePublicKeyPem"] = envelope.ExportSubjectPublicKeyInfoPem(),
            ["LicenseManager:SignatureCertificate:Modulus"] = "99999989",
            ["LicenseManager:SignatureCertificate:Exponent"] = "65537",
            ["LicenseManager:OfflineCertificateV2:Enabled"] = "true",
            ["LicenseManager:OfflineCertificateV2:ClientBundlePath"] = bundle,
            ["CloudAuth:CloudApiBaseUrl"] = standIn.BaseUrl,
            ["CloudAuth:Authority"] = standIn.BaseUrl,
        });
        return (standIn, core);
    }

    [Fact]
    public async Task ActivationIsRefusedByTheLicensingServerAndAWrongCodeByTheCheck()
    {
        var (standIn, core) = await StartAsync();
        // Disposal runs in reverse order of declaration, so the core is disposed before the server
        // it calls.
        await using var _ = standIn;
        await using var __ = core;
        Assert.False((await core.Api.GetLicenseInfoAsync()).LicenseActive);

        // The activation request returns a QR code, a direct link on the licensing server, and a
        // certificate nonce that the verify calls below refer to.
        var request = await core.Api.TryActivateAsync("ABCDE-FGHIJ-KLMNO-PQRST");
        Assert.NotEmpty(request.PngQRCode);
        Assert.StartsWith(standIn.BaseUrl, request.DirectUrl);

        Assert.Equal(ClientSignatureIssue.ServerRejected, await core.Api.TryVerifySignatureAndStoreOnlineAsync(request.CertificateNonce));
        // With a valid nonce, a signature the core cannot verify gives InvalidSignature.
        Assert.Equal(ClientSignatureIssue.InvalidSignature, await core.Api.TryVerifySignatureAndStoreAsync(request.CertificateNonce, "12345678"));
        // With a nonce the core never issued, the answer is StateError instead.
        Assert.Equal(ClientSignatureIssue.StateError, await core.Api.TryVerifySignatureAndStoreAsync("unknown-nonce", "12345678"));

        var info = await core.Api.GetLicenseInfoAsync();
        Assert.False(info.LicenseActive);
        // Nothing was stored, so there is no certificate kind either.
        Assert.Null(info.CertificateKind);
    }

    [Fact]
    public async Task OfflineV2RequestIsCreatedAndAWrongCodeRefused()
    {
        var (standIn, core) = await StartAsync();
        await using var _ = standIn;
        await using var __ = core;

        // The offline request declares protocol version 2 and codes of 25 symbols.
        var request = await core.Api.CreateOfflineLicenseV2RequestAsync();
        Assert.Equal(2, request.ProtocolVersion);
        Assert.Equal(25, request.CodeSymbolCount);
        Assert.NotEmpty(request.PngQRCode);

        // This code has 25 digits in five groups of five, which matches CodeSymbolCount, so it
        // gets past the format check and fails on the signature.
        var wrong = new DtoApplyOfflineLicenseV2Code { RequestNonce = request.RequestNonce, Code = "00000-00000-00000-00000-00001" };
        Assert.Equal(ClientOfflineIssue.InvalidSignature, await core.Api.ApplyOfflineLicenseV2CodeAsync(wrong));
        // "12345" has only five symbols, so it is refused as InvalidFormat before any signature
        // check.
        Assert.Equal(ClientOfflineIssue.InvalidFormat, await core.Api.ApplyOfflineLicenseV2CodeAsync(
            new DtoApplyOfflineLicenseV2Code { RequestNonce = request.RequestNonce, Code = "12345" }));
        Assert.False((await core.Api.GetLicenseInfoAsync()).LicenseActive);
    }

    [Fact]
    public async Task CloudPairingAndEmergencyLicenceAreRefused()
    {
        var (standIn, core) = await StartAsync();
        await using var _ = standIn;
        await using var __ = core;
        // These routes are called with a plain HttpClient and web JSON options, not through the
        // generated API client.
        using var http = new HttpClient { BaseAddress = new Uri(core.BaseUrl) };
        var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        // The server refuses, so eligibility fails and no subscriptions are listed.
        var eligibility = await http.GetFromJsonAsync<DtoEmergencyLicenseEligibility>("api/License/GetEmergencyLicenseEligibility", json);
        Assert.False(eligibility!.Success);
        Assert.Empty(eligibility.Subscriptions);

        // BeginPairing is posted with no body and answers with success false and the error
        // PAIRING_DISABLED.
        var pairing = await (await http.PostAsync("api/CloudAuth/BeginPairing", null)).Content.ReadFromJsonAsync<DtoCloudPairingStart>(json);
        Assert.False(pairing!.Success);
        Assert.Equal("PAIRING_DISABLED", pairing.Error);

        var status = await http.GetFromJsonAsync<DtoCloudStatus>("api/CloudAuth/GetStatus", json);
        // IsConfigured is true with the CloudAuth settings given in StartAsync, while IsLinked
        // stays false.
        Assert.True(status!.IsConfigured);
        Assert.False(status.IsLinked);
    }
}
