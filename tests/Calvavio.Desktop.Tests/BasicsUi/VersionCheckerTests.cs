/*
 * Serves a manifest and a release catalogue from an HttpListener on loopback and points the
 * version checker at them, then checks the notices shown for an older server. The manifest carries
 * the SHA-256 of the exact catalogue text that is served. LoadVersionInfoAsync reads the
 * catalogue, and SetServerCompatibility then compares the reported server version against the
 * catalogue and against the configured minimum.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcBasicsUi.Helpers;
using Calvavio.Tests;
using Microsoft.Extensions.Configuration;

namespace Calvavio.Desktop.Tests.BasicsUi;

public class VersionCheckerTests
{
    const string Releases = """
        {"products":[{"id":"server-windows","historyId":"s","documentationStatus":"matched","availableDownload":{"version":"2.1.0.0"}}],
         "histories":[{"id":"s","name":"Server","releases":[{"version":"2.1.0.0","releasedAt":"2024-05-01T00:00:00Z","notes":[]}]}]}
        """;

    [Fact]
    public async Task CatalogueOnLoopback_GivesServerUpdateNotice_AndOldServerIsAMismatch()
    {
        // Uppercase hex of the UTF-8 bytes of Releases, which are the same bytes the listener
        // sends for releases.json.
        var sha = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Releases)));
        var files = new Dictionary<string, string>
        {
            ["manifest.json"] = $$$"""{"schemaVersion":1,"updatedAt":"2024-05-01T00:00:00Z","releases":{"catalogUrl":"releases.json","sha256":"{{{sha}}}"}}""",
            ["releases.json"] = Releases
        };
        int port = TestPorts.GetFree();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The loop ends when GetContextAsync throws after the listener is disposed at the end of
        // the test. Unknown paths get a 404.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch { return; }
                if (files.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out var body))
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });

        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Resources:ManifestUrl"] = $"http://127.0.0.1:{port}/manifest.json",
            ["VersionInfo:MinServerVersion"] = "2.1.0"
        }).Build();
        // Instance is shared, so Init sets the configuration and the application type before
        // anything is loaded.
        var checker = VersionChecker.Instance;
        checker.Init(config, ApplicationType.GameHost);
        await checker.LoadVersionInfoAsync();
        checker.SetServerCompatibility("2.0.0.0", true, "");

        var model = checker.VersionModel;
        Assert.True(model.IsNewerServerVersionAvailable);
        Assert.Equal("Server version 2.1.0.0 is available.", model.ServerUpdateNotification);
        Assert.True(model.IsMismatchWithServer);
        Assert.Contains("2.1.0.x or newer", model.ServerMismatchNotification);
    }
}
