/*
 * Wraps the core's HTTP API: each public method builds a path under "api/", adds query arguments
 * through Query and, where needed, a JSON or multipart body, then calls GetAsync, PostAsync,
 * ReadAsync or SendAsync. All of these go through SendCoreAsync, which resolves the path against
 * _baseUri, sends the request, reads the whole body as text and throws on a non-success status.
 * ReadAsync then deserializes that text with the shared JsonOptions. GetPrepperQrCodeAsync and
 * FileGetFileAsync skip this path so they can return raw bytes, and on failure they throw only a
 * plain ApiException. After construction the instance holds only the HttpClient and base address,
 * and it never changes them.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Calvavio.ErcBasics.Dtos;

namespace Calvavio.ErcCoreWebClient;

/// <summary>
/// REST client of the ERC core server (base address "http://host:port/"). Routes follow the
/// server's controllers: "api/&lt;Controller&gt;/&lt;Action&gt;", simple arguments in the query string,
/// objects and configuration texts as JSON body. A non-success status throws
/// <see cref="ApiException{ProblemDetails}"/> when the body is a problem detail, else <see cref="ApiException"/>.
/// </summary>
public class ErcCoreApi
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching. The enum converter
    /// reads and writes enums as their names. The same options serialize request bodies and
    /// deserialize responses and problem details.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// The class never disposes the client, so its lifetime stays with the caller.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly Uri _baseUri;

    public ErcCoreApi(string baseUrl, HttpClient httpClient)
    {
        _baseUri = new Uri(baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/");
        _httpClient = httpClient;
    }

    public string BaseUrl => _baseUri.AbsoluteUri;

    #region Lifecycle

    public Task<DtoErcCoreStatus> GetStatusAsync(CancellationToken cancellationToken = default)
        => GetAsync<DtoErcCoreStatus>("api/ErcCore/GetStatus", cancellationToken);

    public async Task<DtoClientCompatibility> GetClientCompatibilityAsync(string applicationType, string clientVersion, CancellationToken cancellationToken = default)
    {
        // Only a 404 is translated. Any other status, a transport error or a bad body reaches the
        // caller unchanged. A 404 that carries problem details matches too, because
        // ApiException<ProblemDetails> derives from ApiException.
        try
        {
            // With applicationType "X" and clientVersion "1.2", Query appends
            // "?applicationType=X&clientVersion=1.2".
            return await GetAsync<DtoClientCompatibility>("api/ErcCore/GetClientCompatibility" +
                Query(("applicationType", applicationType), ("clientVersion", clientVersion)), cancellationToken).ConfigureAwait(false);
        }
        catch (ApiException ex) when (ex.StatusCode == 404)
        {
            throw new ClientCompatibilityEndpointNotAvailableException(ex);
        }
    }

    /// <summary>
    /// The configuration text is sent as a quoted, escaped JSON string literal, not as the raw
    /// text.
    /// </summary>
    public Task SetResourceConfigAsync(string resourceConfiguration, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "api/ErcCore/SetResourceConfig", Json(resourceConfiguration), cancellationToken);

    public Task SetLogicConfigAsync(string logicConfiguration, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "api/ErcCore/SetLogicConfig", Json(logicConfiguration), cancellationToken);

    /// <summary>
    /// A null content sends a POST without a body. Any response body is read and then discarded.
    /// </summary>
    public Task StartModulesAsync(CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "api/ErcCore/StartModules", null, cancellationToken);

    public Task StopModulesAsync(CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "api/ErcCore/StopModules", null, cancellationToken);

    public Task StartLogicsAsync(CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "api/ErcCore/StartLogics", null, cancellationToken);

    public Task StopLogicsAsync(CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "api/ErcCore/StopLogics", null, cancellationToken);

    /// <summary>
    /// While an emergency override is on, the core starts only with its id confirmed; the result
    /// then lists the active overrides.
    /// </summary>
    public Task<DtoStartGameResult> StartGameAsync(string[]? confirmedOverrideIds = null, CancellationToken cancellationToken = default)
        => PostAsync<DtoStartGameResult>("api/ErcCore/StartGame", Json(confirmedOverrideIds ?? []), cancellationToken);

    public Task StopGameAsync(CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "api/ErcCore/StopGame", null, cancellationToken);

    public Task StopTestsAsync(CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "api/ErcCore/StopTests", null, cancellationToken);

    /// <summary>
    /// The repeat interval is formatted with the invariant culture, so 0.5 is sent as "0.5" on
    /// every machine.
    /// </summary>
    public Task TestCommandSequenceAsync(string id, int repeatCount, double repeatInterval, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "api/ErcCore/TestCommandSequence" +
            Query(("id", id), ("repeatCount", repeatCount), ("repeatInterval", repeatInterval)), null, cancellationToken);

    /// <summary>
    /// The body must be a JSON string literal. Unquoted text fails to deserialize and becomes an
    /// ApiException.
    /// </summary>
    public Task<string> GetLogicConfigAsync(CancellationToken cancellationToken = default)
        => GetAsync<string>("api/ErcCore/GetLogicConfig", cancellationToken);

    /// <summary>
    /// The object is serialized with JsonOptions, so its properties go out as
    /// "resourceConfiguration" and "logicConfiguration".
    /// </summary>
    public Task ApplyDefaultConfigAsync(DtoConfiguration configuration, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "api/ErcCore/ApplyDefaultConfig", Json(configuration), cancellationToken);

    public Task LoadAndStartSavedConfigurationAsync(CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "api/ErcCore/LoadAndStartSavedConfiguration", null, cancellationToken);

    public Task ShowHintAsync(DtoHint hint, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "api/ErcCore/ShowHint", Json(hint), cancellationToken);

    #endregion

    #region Devices

    public Task<DtoBoxInfo[]> GetDiscoveredDevicesAsync(CancellationToken cancellationToken = default)
        => GetAsync<DtoBoxInfo[]>("api/Device/GetDiscoveredDevices", cancellationToken);

    /// <summary>
    /// Query escapes the box id, so characters such as '&amp;' or spaces cannot split the query
    /// string.
    /// </summary>
    public Task IdentifyDeviceAsync(string boxId, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "api/Device/IdentifyDevice" + Query(("boxId", boxId)), null, cancellationToken);

    public Task StopIdentifyDeviceAsync(CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "api/Device/StopIdentifyDevice", null, cancellationToken);

    public Task IdentifyNodeAsync(string boxId, string nodeId, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "api/Device/IdentifyNode" + Query(("boxId", boxId), ("nodeId", nodeId)), null, cancellationToken);

    public Task StopIdentifyNodeAsync(string boxId, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "api/Device/StopIdentifyNode" + Query(("boxId", boxId)), null, cancellationToken);

    public Task SetFixedIpAddressAsync(string boxId, string ipAddress, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "api/Device/SetFixedIpAddress" + Query(("boxId", boxId), ("ipAddress", ipAddress)), null, cancellationToken);

    public Task<DtoAudioCapabilities> GetAudioCapabilitiesAsync(string boxId, CancellationToken cancellationToken = default)
        => GetAsync<DtoAudioCapabilities>("api/Settings/GetAudioCapabilities" + Query(("boxId", boxId)), cancellationToken);

    /// <summary>An audio box publishes its cards, outputs and inputs.</summary>
    public Task PublishAudioCapabilitiesAsync(string boxId, DtoAudioCapabilities audioCapabilities, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "api/Settings/PublishAudioCapabilities" + Query(("boxId", boxId)), Json(audioCapabilities), cancellationToken);

    /// <summary>An audio box fetches the audio set-up of its device in the loaded configuration.</summary>
    public Task<DtoAudioConfiguration> GetAudioConfigurationAsync(string deviceId, CancellationToken cancellationToken = default)
        => GetAsync<DtoAudioConfiguration>("api/Settings/GetAudioConfiguration" + Query(("deviceId", deviceId)), cancellationToken);

    #endregion

    #region Hue and Modbus

    public Task<DtoAuthResult> FindBridgeWithButtonPressedAsync(CancellationToken cancellationToken = default)
        => GetAsync<DtoAuthResult>("api/Hue/FindBridgeWithButtonPressed", cancellationToken);

    /// <summary>
    /// The bridge key goes in the query string, not in a header or body.
    /// </summary>
    public Task<DtoTestResult> TestConnectionAsync(string bridgeId, string key, CancellationToken cancellationToken = default)
        => GetAsync<DtoTestResult>("api/Hue/TestConnection" + Query(("bridgeId", bridgeId), ("key", key)), cancellationToken);

    public Task<DtoHueBridgeInfo> GetBridgeDataAsync(string bridgeId, string key, CancellationToken cancellationToken = default)
        => GetAsync<DtoHueBridgeInfo>("api/Hue/GetBridgeData" + Query(("bridgeId", bridgeId), ("key", key)), cancellationToken);

    /// <summary>ModbusController.TestConnection (route name "TestModbusConnection").</summary>
    public Task<DtoTestResult> TestModbusConnectionAsync(string ipAddress, int port, CancellationToken cancellationToken = default)
        => GetAsync<DtoTestResult>("api/Modbus/TestConnection" + Query(("ipAddress", ipAddress), ("port", port)), cancellationToken);

    /// <summary>DmxDiagnosticsController.Start: a test pattern on a running DMX device.</summary>
    public Task<DtoDmxDiagnosticStatus> StartDmxDiagnosticAsync(string deviceId, DtoStartDmxDiagnostic request, CancellationToken cancellationToken = default)
        => PostAsync<DtoDmxDiagnosticStatus>("api/dmx-diagnostics/" + Uri.EscapeDataString(deviceId) + "/start", Json(request), cancellationToken);

    /// <summary>
    /// A DELETE whose JSON body is still deserialized into the diagnostic status.
    /// </summary>
    public Task<DtoDmxDiagnosticStatus> StopDmxDiagnosticAsync(string deviceId, CancellationToken cancellationToken = default)
        => ReadAsync<DtoDmxDiagnosticStatus>(HttpMethod.Delete, "api/dmx-diagnostics/" + Uri.EscapeDataString(deviceId), null, cancellationToken);

    public Task<DtoDmxDiagnosticStatus> GetDmxDiagnosticStatusAsync(string deviceId, CancellationToken cancellationToken = default)
        => GetAsync<DtoDmxDiagnosticStatus>("api/dmx-diagnostics/" + Uri.EscapeDataString(deviceId), cancellationToken);

    #endregion

    #region Prepper

    /// <summary>The PNG QR code of the core's /Prepper page.</summary>
    public async Task<byte[]> GetPrepperQrCodeAsync(CancellationToken cancellationToken = default)
    {
        // GetAsync buffers the whole response by default. No Accept header is set, because the
        // body is a PNG.
        using var response = await _httpClient.GetAsync(new Uri(_baseUri, "api/QrCode/GetPrepperQrCode"), cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The error body is read as text only so it can be stored in the exception; no problem
            // details are parsed here.
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            throw new ApiException("The HTTP status code of the response was not expected (" + (int)response.StatusCode + ").", (int)response.StatusCode, body, null);
        }
        // Returns every byte of the response. An empty body gives an empty array.
        return await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    #endregion

    #region Files

    public Task<DtoFileInfo[]> FileGetFileInfoListAsync(string fileCategory, bool useReleasedConfig, CancellationToken cancellationToken = default)
        => GetAsync<DtoFileInfo[]>("api/File/GetFileInfoList" +
            Query(("fileCategory", fileCategory), ("useReleasedConfig", useReleasedConfig)), cancellationToken);

    /// <summary>
    /// Disposing the request in SendCoreAsync also disposes the multipart content, its
    /// StreamContent and, with it, file.Data. After the call the caller's stream is closed.
    /// </summary>
    public Task FileUploadFileAsync(string fileCategory, bool useReleasedConfig, long creationTimeUtc, long modifiedTimeUtc, FileParameter file, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "api/File/UploadFile" +
            Query(("fileCategory", fileCategory), ("useReleasedConfig", useReleasedConfig), ("creationTimeUtc", creationTimeUtc), ("modifiedTimeUtc", modifiedTimeUtc)),
            Multipart(file), cancellationToken);

    /// <summary>A media file's content (IFileService.GetFile).</summary>
    public async Task<byte[]> FileGetFileAsync(string fileCategory, bool useReleasedConfig, string fileName, CancellationToken cancellationToken = default)
    {
        // Sent directly rather than through SendCoreAsync, so the content can be read as bytes and
        // not as a string.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUri, "api/File/GetFile" +
            Query(("fileCategory", fileCategory), ("useReleasedConfig", useReleasedConfig), ("fileName", fileName))));
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A failure here never yields ApiException<ProblemDetails>, even when the body is JSON.
        if (!response.IsSuccessStatusCode)
            throw new ApiException("The HTTP status code of the response was not expected (" + (int)response.StatusCode + ").",
                (int)response.StatusCode, await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false), null);
        return await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// ToArray reads the sequence once and serializes it as a JSON array. A null sequence throws
    /// ArgumentNullException before any request is sent.
    /// </summary>
    public Task FileDeleteFilesAsync(string fileCategory, bool useReleasedConfig, IEnumerable<string> fileNames, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "api/File/DeleteFiles" +
            Query(("fileCategory", fileCategory), ("useReleasedConfig", useReleasedConfig)), Json(fileNames.ToArray()), cancellationToken);

    #endregion

    #region Logs

    /// <summary>LogicLogFilesController.List (route name "LogicLogFilesList").</summary>
    public Task<DtoLogicLogFile[]> GetLogicLogFilesAsync(bool production, int? days, CancellationToken cancellationToken = default)
        => GetAsync<DtoLogicLogFile[]>("api/Log/logic" + Query(("production", production), ("days", days)), cancellationToken);

    /// <summary>LogicLogFilesController.Read (route name "LogicLogFilesReadPage").</summary>
    public Task<DtoLogicLogPage> GetLogicLogPageAsync(bool production, string id, long offset, long? snapshotLength, CancellationToken cancellationToken = default)
        => GetAsync<DtoLogicLogPage>("api/Log/logic/page" +
            Query(("id", id), ("production", production), ("offset", offset), ("snapshotLength", snapshotLength)), cancellationToken);

    /// <summary>
    /// Posts the log file as multipart field "file", with both timestamps sent as query arguments.
    /// </summary>
    public Task LogUploadFileAsync(long creationTimeUtc, long modifiedTimeUtc, FileParameter file, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "api/Log/UploadFile" +
            Query(("creationTimeUtc", creationTimeUtc), ("modifiedTimeUtc", modifiedTimeUtc)), Multipart(file), cancellationToken);

    /// <summary>
    /// The two dates are sent as the caller formats them. No parsing or culture conversion happens
    /// here.
    /// </summary>
    public Task LogUploadLogsToCalvavioAsync(string reference, string fromDate, string toDate, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "api/Log/UploadLogsToCalvavio" +
            Query(("reference", reference), ("fromDate", fromDate), ("toDate", toDate)), null, cancellationToken);

    #endregion

    #region Licence

    public Task<DtoLicenseInfo> GetLicenseInfoAsync(CancellationToken cancellationToken = default)
        => GetAsync<DtoLicenseInfo>("api/License/GetLicenseInfo", cancellationToken);

    /// <summary>
    /// The activation key travels in the query string and the POST has no body. The reply carries
    /// the QR code, nonce and link.
    /// </summary>
    public Task<DtoQRRequest> TryActivateAsync(string activationKey, CancellationToken cancellationToken = default)
        => PostAsync<DtoQRRequest>("api/License/TryActivate" + Query(("activationKey", activationKey)), null, cancellationToken);

    public Task<DtoQRRequest> TryRenewCertificateAsync(CancellationToken cancellationToken = default)
        => PostAsync<DtoQRRequest>("api/License/TryRenewCertificate", null, cancellationToken);

    /// <summary>
    /// The core answers with the enum as JSON, for example "ServerRejected", which the converter
    /// maps to SignatureIssue.ServerRejected.
    /// </summary>
    public Task<SignatureIssue> TryVerifySignatureAndStoreOnlineAsync(string certificateNonce, CancellationToken cancellationToken = default)
        => PostAsync<SignatureIssue>("api/License/TryVerifySignatureAndStoreOnline" + Query(("certificateNonce", certificateNonce)), null, cancellationToken);

    public Task<SignatureIssue> TryVerifySignatureAndStoreAsync(string certificateNonce, string serial, CancellationToken cancellationToken = default)
        => PostAsync<SignatureIssue>("api/License/TryVerifySignatureAndStore" +
            Query(("certificateNonce", certificateNonce), ("serial", serial)), null, cancellationToken);

    public Task<DtoOfflineLicenseV2Request> CreateOfflineLicenseV2RequestAsync(CancellationToken cancellationToken = default)
        => PostAsync<DtoOfflineLicenseV2Request>("api/License/CreateOfflineLicenseV2Request", null, cancellationToken);

    /// <summary>
    /// The nonce and the typed code are sent in a JSON body. The answer is an
    /// OfflineManualLicenseV2Issue read the same way as SignatureIssue.
    /// </summary>
    public Task<OfflineManualLicenseV2Issue> ApplyOfflineLicenseV2CodeAsync(DtoApplyOfflineLicenseV2Code request, CancellationToken cancellationToken = default)
        => PostAsync<OfflineManualLicenseV2Issue>("api/License/ApplyOfflineLicenseV2Code", Json(request), cancellationToken);

    #endregion

    #region Transport

    /// <summary>
    /// Builds "?a=1&amp;b=2". Null values are dropped with their names, so Query(("production",
    /// true), ("days", null)) gives "?production=true". Without any non-null value it returns "",
    /// so the caller's path stays unchanged.
    /// </summary>
    private static string Query(params (string Name, object? Value)[] parameters)
    {
        var builder = new StringBuilder();
        foreach (var (name, value) in parameters)
        {
            if (value == null)
                continue;
            // Booleans are written in lowercase because Convert.ToString(true) would give "True".
            // Other values use the invariant culture, so 1.5 becomes "1.5".
            var text = value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
            // Both name and value are percent-escaped. The first parameter written gets '?' and
            // each later one gets '&'.
            builder.Append(builder.Length == 0 ? '?' : '&').Append(Uri.EscapeDataString(name)).Append('=').Append(Uri.EscapeDataString(text ?? ""));
        }
        return builder.ToString();
    }

    /// <summary>
    /// JsonContent serializes the value and labels it application/json with UTF-8.
    /// </summary>
    private static HttpContent Json<T>(T value) => JsonContent.Create(value, options: JsonOptions);

    private static HttpContent Multipart(FileParameter file)
    {
        // The returned content owns the file stream, and it is disposed together with the request
        // that carries it.
        var content = new MultipartFormDataContent();
        var fileContent = new StreamContent(file.Data);
        // A missing content type falls back to application/octet-stream. A malformed one makes
        // Parse throw a FormatException before sending.
        fileContent.Headers.ContentType = MediaTypeHeaderValue.Parse(file.ContentType ?? "application/octet-stream");
        // The part is always named "file", which the upload actions read. A null file name falls
        // back to "file".
        content.Add(fileContent, "file", file.FileName ?? "file");
        return content;
    }

    private Task<T> GetAsync<T>(string path, CancellationToken cancellationToken)
        => ReadAsync<T>(HttpMethod.Get, path, null, cancellationToken);

    private Task<T> PostAsync<T>(string path, HttpContent? content, CancellationToken cancellationToken)
        => ReadAsync<T>(HttpMethod.Post, path, content, cancellationToken);

    /// <summary>
    /// Deserializes the text body into T. A body of "null" gives null for reference types despite
    /// the '!'.
    /// </summary>
    private async Task<T> ReadAsync<T>(HttpMethod method, string path, HttpContent? content, CancellationToken cancellationToken)
    {
        var (status, body) = await SendCoreAsync(method, path, content, cancellationToken).ConfigureAwait(false);
        try
        {
            return JsonSerializer.Deserialize<T>(body, JsonOptions)!;
        }
        catch (JsonException ex)
        {
            // Also reached on a success status. An empty or non-JSON 200 response becomes an
            // ApiException whose StatusCode is 200.
            throw new ApiException("Could not deserialize the response body.", status, body, ex);
        }
    }

    /// <summary>
    /// Awaits SendCoreAsync so errors still throw, and ignores the returned body.
    /// </summary>
    private async Task SendAsync(HttpMethod method, string path, HttpContent? content, CancellationToken cancellationToken)
        => await SendCoreAsync(method, path, content, cancellationToken).ConfigureAwait(false);

    private async Task<(int Status, string Body)> SendCoreAsync(HttpMethod method, string path, HttpContent? content, CancellationToken cancellationToken)
    {
        // Disposing the request also disposes its content, so a body cannot be sent twice.
        using var request = new HttpRequestMessage(method, new Uri(_baseUri, path)) { Content = content };
        // Asks for JSON, so error replies come back as problem details.
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // ResponseHeadersRead returns once the headers arrive. The body is then read in full on
        // the next line, and disposing the response releases the connection.
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        var status = (int)response.StatusCode;
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // Any status from 200 to 299 counts as success.
        if (response.IsSuccessStatusCode)
            return (status, body);

        var text = "The HTTP status code of the response was not expected (" + status + ").";
        var mediaType = response.Content.Headers.ContentType?.MediaType;
        // EndsWith("json") accepts both application/json and application/problem+json.
        if (mediaType != null && mediaType.EndsWith("json", StringComparison.OrdinalIgnoreCase))
        {
            ProblemDetails? problem = null;
            try
            {
                // Every property is optional, so any JSON object, even "{}", yields a
                // ProblemDetails. An array or a malformed body throws a JsonException, which is
                // swallowed below.
                problem = JsonSerializer.Deserialize<ProblemDetails>(body, JsonOptions);
            }
            catch (JsonException)
            {
            }
            // A literal "null" body gives no problem object and so falls through to a plain
            // ApiException.
            if (problem != null)
                throw new ApiException<ProblemDetails>(text, status, body, problem, null);
        }
        // Reached for bodies that are not JSON, have no content type, or could not be read as
        // problem details.
        throw new ApiException(text, status, body, null);
    }

    #endregion
}
