/*
 * Tests how ResourceCatalogService and VersionEvaluationService fetch version data from a small
 * loopback HTTP server, and how ResourceTemplateExtractor unpacks a template zip. The manifest
 * names the release catalogue relative to its own URL and carries the catalogue's SHA-256. A
 * matching catalogue yields version info. A mismatch is refused even when the legacy markdown
 * fallback is allowed. A missing manifest falls back to that markdown only when
 * allowLegacyFallback is set. A server that cannot be reached gives ResourceUnavailableException.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Calvavio.ErcBasics.Resources;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcBasics.Versioning;

namespace Calvavio.Tests.ErcBasics;

public class ResourceCatalogTests
{
    /// <summary>Serves fixed files under http://127.0.0.1:port/api/; anything else is 404.</summary>
    sealed class LoopbackServer : IDisposable
    {
        /// <summary>
        /// Bound to a free loopback port chosen by TestPorts; Dispose closes it, and closing it
        /// ends the accept loop.
        /// </summary>
        readonly HttpListener _listener = new();
        public string ManifestUrl { get; }

        public LoopbackServer(Dictionary<string, string> files)
        {
            int port = TestPorts.GetFree();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            ManifestUrl = $"http://127.0.0.1:{port}/api/manifest.json";
            // The background loop serves one request at a time. Once the listener is closed,
            // GetContextAsync throws and the loop returns.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); } catch { return; }
                    // Keys in files are paths without the leading slash, such as
                    // api/manifest.json.
                    var path = context.Request.Url!.AbsolutePath.TrimStart('/');
                    if (files.TryGetValue(path, out var body))
                    {
                        var bytes = Encoding.UTF8.GetBytes(body);
                        await context.Response.OutputStream.WriteAsync(bytes);
                    }
                    else context.Response.StatusCode = 404;
                    // Closing the response sends it, whether it carries a body or a 404, before
                    // the next request is accepted.
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }

    const string Releases = """
        {"products":[{"id":"designer-windows","historyId":"d","documentationStatus":"matched","availableDownload":{"version":"2.1.0.0"}}],
         "histories":[{"id":"d","name":"Designer","releases":[
           {"version":"2.1.0.0","releasedAt":"2024-05-01T00:00:00Z","notes":["Faster"]},
           {"version":"2.0.0.0","releasedAt":"2024-01-01T00:00:00Z","notes":[]}]}]}
        """;

    /// <summary>
    /// The triple-dollar raw string keeps the JSON braces literal, so only {{{sha256}}} is
    /// interpolated.
    /// </summary>
    static string Manifest(string sha256) =>
        $$$"""{"schemaVersion":1,"updatedAt":"2024-05-01T00:00:00Z","releases":{"catalogUrl":"releases.json","sha256":"{{{sha256}}}"}}""";

    /// <summary>
    /// Upper-case hex of the SHA-256 of the UTF-8 text, which is the form given to the manifest's
    /// sha256 field here.
    /// </summary>
    static string Sha(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// The ten second timeout stops a stuck request from hanging the test.
    /// </summary>
    static ResourceCatalogService Client(string url) => new(url, new HttpClient { Timeout = TimeSpan.FromSeconds(10) });

    [Fact]
    public async Task CatalogueFromServer_ReportsUpdateAvailable()
    {
        using var server = new LoopbackServer(new()
        {
            ["api/manifest.json"] = Manifest(Sha(Releases)),
            ["api/releases.json"] = Releases
        });
        var versions = new VersionEvaluationService();
        await versions.RefreshVersionInfoAsync(Client(server.ManifestUrl));
        versions.EvaluateApplicationVersion(ApplicationType.Designer, "2.0.0.0");

        var designer = versions.ErcVersionCatalog.Apps.Single(a => a.ApplicationType == ApplicationType.Designer);
        Assert.True(designer.IsNewerAvailable);
        Assert.Equal(new Version(2, 1, 0, 0), versions.GetDocumentedDownload(designer).Version);
    }

    [Fact]
    public async Task CatalogueNotMatchingChecksum_IsRefusedWithoutFallback()
    {
        // The manifest's hash is taken over the catalogue plus one trailing space, so the served
        // releases.json does not match it.
        using var server = new LoopbackServer(new()
        {
            ["api/manifest.json"] = Manifest(Sha(Releases + " ")),
            ["api/releases.json"] = Releases,
            ["api/legacy/versions.md"] = "# Designer\n## 2.1.0.0 (2024-05-01)\n"
        });
        // The checksum failure must throw ResourceIntegrityException rather than switch to the
        // legacy markdown, even though that file is served and the fallback is allowed.
        await Assert.ThrowsAsync<ResourceIntegrityException>(() =>
            new VersionEvaluationService().RefreshVersionInfoAsync(Client(server.ManifestUrl), allowLegacyFallback: true));
    }

    [Fact]
    public async Task UnreachableServer_IsUnavailable()
    {
        // Nothing listens on a free port, so the request cannot connect.
        var url = $"http://127.0.0.1:{TestPorts.GetFree()}/api/manifest.json";
        await Assert.ThrowsAsync<ResourceUnavailableException>(() => Client(url).GetSnapshotAsync());
    }

    [Fact]
    public async Task MissingManifest_FallsBackToLegacyMarkdown()
    {
        using var server = new LoopbackServer(new()
        {
            ["api/legacy/versions.md"] = "# Game Host\n## 1.4.0.0 (2023-02-01) beta >> [1.2.0, 1.5.0]\n- [fix] Reconnects\n"
        });
        var versions = new VersionEvaluationService();
        // Without allowLegacyFallback, a manifest that answers 404 is only reported as
        // unavailable.
        await Assert.ThrowsAsync<ResourceUnavailableException>(() => versions.RefreshVersionInfoAsync(Client(server.ManifestUrl)));

        await versions.RefreshVersionInfoAsync(Client(server.ManifestUrl), allowLegacyFallback: true);
        Assert.True(versions.ErcVersionCatalog.IsLegacyFallback);
        var release = Assert.Single(Assert.Single(versions.ErcVersionCatalog.Apps, a => a.ApplicationType == ApplicationType.GameHost).Releases);
        // The heading carries the version, a beta flag and, after >>, the minimum and maximum
        // server versions in brackets; 1.2.0 and 1.5.0 parse as three-part versions.
        Assert.Equal((new Version(1, 4, 0, 0), true, new Version(1, 2, 0), new Version(1, 5, 0)),
            (release.Version, release.IsBeta, release.MinServerVersion, release.MaxServerVersion));
        // A note line of the form "- [fix] Reconnects" splits into its type and its description.
        Assert.Equal(("fix", "Reconnects"), (release.Notes[0].Type, release.Notes[0].Description));
    }

    /// <summary>
    /// Writes template.zip into dir. Each entry holds its own name as text, so a test can tell
    /// which entry an extracted file came from.
    /// </summary>
    static string Zip(string dir, params string[] entries)
    {
        var path = Path.Combine(dir, "template.zip");
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var name in entries)
            using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(name);
        return path;
    }

    [Fact]
    public void TemplateZip_IsExtractedWithoutItsTopFolder_AndEscapingEntryIsRefused()
    {
        var dir = Directory.CreateTempSubdirectory("calvavio-t009-").FullName;
        try
        {
            var target = Path.Combine(dir, "project");
            // Both entries share the top folder tpl, which is dropped, so tpl/room.xml lands at
            // project/room.xml.
            ResourceTemplateExtractor.Extract(Zip(dir, "tpl/room.xml", "tpl/media/a.txt"), target);
            Assert.Equal("tpl/room.xml", File.ReadAllText(Path.Combine(target, "room.xml")));
            Assert.True(File.Exists(Path.Combine(target, "media", "a.txt")));

            var other = Path.Combine(dir, "other");
            // Zip always writes the same file name, and ZipArchiveMode.Create fails if that file
            // already exists, so the first archive has to go.
            File.Delete(Path.Combine(dir, "template.zip"));
            // The entry ../x would land outside the target folder, so the whole extraction is
            // refused.
            Assert.Throws<InvalidDataException>(() => ResourceTemplateExtractor.Extract(Zip(dir, "tpl/ok.txt", "../x"), other));
            // Nothing is left behind: the target folder was never created, so ok.txt was not
            // written either, and x did not appear beside it.
            Assert.False(Directory.Exists(other));
            Assert.False(File.Exists(Path.Combine(dir, "x")));
        }
        finally { Directory.Delete(dir, true); }
    }
}
