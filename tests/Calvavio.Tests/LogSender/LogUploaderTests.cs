/*
 * Checks LogUploader against a local HttpListener. Only log files whose name carries a date inside
 * the range are zipped and posted together with the reference, and the temporary folder is removed
 * afterwards. A range with no files throws.
 */
using System.Net;
using System.Text;
using Calvavio.LogReceiver.LogSender;

namespace Calvavio.Tests.LogSender;

public class LogUploaderTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own directory, which Dispose deletes.
    /// </summary>
    private readonly string _logDir = Directory.CreateTempSubdirectory("calvavio-logs-").FullName;

    public void Dispose() => Directory.Delete(_logDir, recursive: true);

    [Fact]
    public async Task ZipsTheDaysLogsAndPostsThem()
    {
        File.WriteAllText(Path.Combine(_logDir, "Core_20240101.json"), "{}");
        // March 1 lies outside the January 1 range, so this file must be left out.
        File.WriteAllText(Path.Combine(_logDir, "Core_20240301.json"), "{}");
        int port = TestPorts.GetFree();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        var serve = Task.Run(async () =>
        {
            var context = await http.GetContextAsync();
            var body = new MemoryStream();
            await context.Request.InputStream.CopyToAsync(body);
            context.Response.StatusCode = 200;
            context.Response.Close();
            // Latin1 maps every byte to one character, so file names stored in the zip can be
            // searched as text.
            return Encoding.Latin1.GetString(body.ToArray());
        });

        bool ok = await LogUploader.UploadLogsToServerAsync(_logDir, new DateTime(2024, 1, 1), new DateTime(2024, 1, 1), "ref-42", $"http://127.0.0.1:{port}/upload-log");

        Assert.True(ok);
        string posted = await serve.WaitAsync(TimeSpan.FromSeconds(15));
        Assert.Contains("ref-42", posted);
        Assert.Contains("Core_20240101.json", posted);
        Assert.DoesNotContain("Core_20240301.json", posted);
        // No upload_temp_ folder may remain after a successful upload.
        Assert.Empty(Directory.GetDirectories(_logDir, "upload_temp_*"));
    }

    [Fact]
    public async Task NoFilesInRangeThrows()
    {
        File.WriteAllText(Path.Combine(_logDir, "Core_20240301.json"), "{}");
        // The only file is dated March 1, outside January 1 to 2, so an InvalidOperationException
        // is expected rather than a network error from port 1.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            LogUploader.UploadLogsToServerAsync(_logDir, new DateTime(2024, 1, 1), new DateTime(2024, 1, 2), "ref", "http://127.0.0.1:1/"));
    }
}
