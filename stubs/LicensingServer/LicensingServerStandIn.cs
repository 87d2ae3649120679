// Stand-in for the licensing server (erc-certs/...) and the cloud device API (device-api/v1/...,
// with the account login and account routes) that the core server calls. It listens on loopback
// only and refuses every request: unknown licence key, sign-code refused, pairing, certificate,
// emergency and token requests refused. It issues no certificate, code or token.
// Run: dotnet run --project stubs/LicensingServer -- --urls "http://127.0.0.1:5080;http://127.0.0.1:5081"
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace LicensingServer;

public sealed class LicensingServerStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;

    private LicensingServerStandIn(WebApplication app) => _app = app;

    /// <summary>Base URL with a trailing slash, e.g. "http://127.0.0.1:5080/".</summary>
    public string BaseUrl => _app.Urls.First() + "/";

    public static async Task<LicensingServerStandIn> StartAsync(string urls = "http://127.0.0.1:0")
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(urls);
        var app = builder.Build();
        app.Run(Refuse);
        await app.StartAsync();
        return new LicensingServerStandIn(app);
    }

    public static async Task Main(string[] args)
    {
        var urls = args.SkipWhile(a => a != "--urls").Skip(1).FirstOrDefault() ?? "http://127.0.0.1:5080;http://127.0.0.1:5081";
        await using var standIn = await StartAsync(urls);
        Console.WriteLine("Licensing stand-in (refuses everything) on " + urls);
        await standIn._app.WaitForShutdownAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private static Task Refuse(HttpContext context)
    {
        var path = "/" + string.Join('/', (context.Request.Path.Value ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries));
        (int status, object body) = path switch
        {
            "/erc-certs/get-by-licensekey" => (404, (object)new { code = "UNKNOWN_LICENSEKEY" }),
            "/erc-certs/offline/sign-code" => (403, new { error = "UNKNOWN_LICENSEKEY" }),
            "/erc-certs/offline/sign" => (403, new { error = "UNKNOWN_LICENSEKEY" }),
            "/device-api/v1/installation-pairings" => (403, new { error = "PAIRING_DISABLED" }),
            "/device-api/v1/installation-pairings/exchange" => (410, new { error = "PAIRING_EXPIRED" }),
            "/device-api/v1/license/certificates" => (403, new { error = "LICENSE_CERTIFICATE_REFUSED" }),
            "/device-api/v1/license/emergency-certificates/eligibility" => (403, new { error = "EMERGENCY_NOT_ELIGIBLE" }),
            "/device-api/v1/license/emergency-certificates" => (403, new { error = "EMERGENCY_NOT_ELIGIBLE" }),
            "/oauth/token" => (400, new { error = "invalid_grant" }),
            _ when path.StartsWith("/device-api/v1/", StringComparison.Ordinal) => (401, new { error = "UNAUTHORIZED" }),
            "/me" or "/rooms" or "/installations/link" or "/subscriptions/claim" or "/ai/token" => (401, new { error = "UNAUTHORIZED" }),
            _ => (404, new { error = "NOT_FOUND" })
        };
        context.Response.StatusCode = status;
        return context.Response.WriteAsJsonAsync(body);
    }
}
