using DeviceId;
using Newtonsoft.Json;
using Calvavio.Licensing.Common.Dto;
using Calvavio.Licensing.Common.EncryptionService;
using Calvavio.Licensing.Common.JsonObjects;
using Calvavio.Licensing.LicenseManager.Enums;
using Serilog;
using System.Net.Http.Json;
using System.Text;

namespace Calvavio.Licensing.LicenseManager;

public class LicenseManager
{
    private readonly HttpClient _httpClient;

    private readonly string _apiBaseUrl;

    private readonly string _licenseFilePath;
    private readonly string _fakeHardWareId = "";

    public LicenseManager(string certificateBaseDir, string apiBaseUrl = "https://licensing.vendor.example")
    {
        _httpClient = new HttpClient();

        _apiBaseUrl = apiBaseUrl;

        _licenseFilePath = Path.Combine(certificateBaseDir, "License.json");
    }

    /// <summary>
    /// Controleert en valideert het certificaat lokaal. Triggert daarnaast een achtergrond-verlenging indien nog verbonden met internet
    /// </summary>
    public async Task<UploadResponse<LicenseInfo, ValidationError>> GetLicenseInfoFromCertificateAsync()
    {
        var result = await VerifyCertificateFromFileAsync(_licenseFilePath);

        // Start in Fire & Forget modus zodat de UI niet vastloopt tijdens de API-call
        _ = Task.Run(async () =>
        {
            var renewResult = await RenewCertificateAsync();
            if (!renewResult.IsSuccess)
            {
                Log.Warning("Background License renewal failed: {ErrorCode}", renewResult.ErrorCode);
            }
        });

        return result;
    }

    /// <summary>
    /// Probeert een bestaande certificaat te vernieuwen. Gebruikt hiervoor de licentiesleutel uit het certificaat en probeert die te activeren
    /// </summary>
    public async Task<UploadResponse<bool, CertificateRequestError>> RenewCertificateAsync(bool allowRecouple = false)
    {
        var licenseKeyResult = await TryReadLicenseKeyFromCertificateAsync(_licenseFilePath);
        if (!licenseKeyResult.IsSuccess)
        {
            return UploadResponse<bool, CertificateRequestError>.Fail(licenseKeyResult.ErrorCode);
        }

        return await RenewCertificateAsync(licenseKeyResult.Value!, allowRecouple);
    }

    /// <summary>
    /// Vraagt een nieuw ERC certificaat op en slaat het vervolgens lokaal op 
    /// (via een <see cref="RetrieveCertificateAsync(string, bool)"/> request naar de API)
    /// </summary>  
    public async Task<UploadResponse<bool, CertificateRequestError>> RenewCertificateAsync(string licenseKey, bool allowRecouple = false)
    {
        var certificateResult = await RetrieveCertificateAsync(licenseKey, allowRecouple);
        if (!certificateResult.IsSuccess)
        {
            return UploadResponse<bool, CertificateRequestError>.Fail(certificateResult.ErrorCode);
        }

        try
        {
            // Sla opgehaalde certificaat lokaal op als License.json
            // 1) Correct maken
            var cert = JsonConvert.DeserializeObject<DtoErcCertificate>(certificateResult.Value!)!;

            // Get the directory path
            string directoryPath = Path.GetDirectoryName(_licenseFilePath)!;

            // Check if the directory exists, if NOT, create it
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            // 2) Direct opslaan
            await File.WriteAllTextAsync(_licenseFilePath, cert.CertificateContent);
            return UploadResponse<bool, CertificateRequestError>.Success(true);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error saving certificate to file");
            return UploadResponse<bool, CertificateRequestError>.Fail(CertificateRequestError.ErrorSavingCertificate);
        }
    }

    #region Private methods

    /// <summary>
    /// Lokaal controle op geldigheid ERC certificaat
    /// </summary>
    private async Task<UploadResponse<LicenseInfo, ValidationError>> VerifyCertificateFromFileAsync(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return UploadResponse<LicenseInfo, ValidationError>.Fail(ValidationError.NoCertificateFound);
            }

            string json = await File.ReadAllTextAsync(filePath);
            var cert = JsonConvert.DeserializeObject<CertificateObject>(json);

            if (cert is null)
            {
                return UploadResponse<LicenseInfo, ValidationError>.Fail(ValidationError.ErrorDeserializingCertificate);
            }

            // 1) Verifieer handtekening
            string payload = cert.Certificate;
            string signature = Encoding.UTF8.GetString(Convert.FromBase64String(cert.Signature));
            if (!RSAEncryptionService.Verify(payload, signature))
            {
                return UploadResponse<LicenseInfo, ValidationError>.Fail(ValidationError.InvalidSignature);
            }

            // 2) Decodeer den content
            var data = JsonConvert.DeserializeObject<CertificatePayload>(Encoding.UTF8.GetString(Convert.FromBase64String(payload)))!;

            if (data is null)
            {
                return UploadResponse<LicenseInfo, ValidationError>.Fail(ValidationError.ErrorDeserializingCertificate);
            }

            // 3) Check hardware binding
            if (data.HardwareId != GetHardwareId())
            {
                return UploadResponse<LicenseInfo, ValidationError>.Fail(ValidationError.IncorrectHardwareId);
            }

            // 4) Check expiry — bewust géén grace hier
            if (DateTime.UtcNow > data.Expires)
            {
                return UploadResponse<LicenseInfo, ValidationError>.Fail(ValidationError.ExpiredCertificate);
            }

            var licenseInfo = new LicenseInfo()
            {
                LicenseKey = data.LicenseKey,
                CertificateExpiry = data.Expires,
                HardwareId = data.HardwareId
            };

            return UploadResponse<LicenseInfo, ValidationError>.Success(licenseInfo);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error verifying license");
            return UploadResponse<LicenseInfo, ValidationError>.Fail(ValidationError.UnknownError);
        }
    }

    /// <summary>
    /// Haalt de licentiesleutel uit het huidige ERC certificaat
    /// </summary>
    /// <returns>Licentiesleutel uit het certificaat bij succes; licentiesleutel = null indien mislukt</returns>
    private async Task<UploadResponse<string, CertificateRequestError>> TryReadLicenseKeyFromCertificateAsync(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return UploadResponse<string, CertificateRequestError>.Fail(CertificateRequestError.NoCertificateFound);
            }

            string json = await File.ReadAllTextAsync(filePath);
            var cert = JsonConvert.DeserializeObject<CertificateObject>(json);
            if (cert is null)
            {
                return UploadResponse<string, CertificateRequestError>.Fail(CertificateRequestError.ErrorDeserializingCertificate);
            }

            string payload = cert.Certificate;

            var data = JsonConvert.DeserializeObject<CertificatePayload>(Encoding.UTF8.GetString(Convert.FromBase64String(payload)))!;
            if (data is null || string.IsNullOrWhiteSpace(data.LicenseKey))
            {
                return UploadResponse<string, CertificateRequestError>.Fail(CertificateRequestError.ErrorDeserializingCertificate);
            }

            return UploadResponse<string, CertificateRequestError>.Success(data.LicenseKey);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Could not extract license key from certificate");
            return UploadResponse<string, CertificateRequestError>.Fail(CertificateRequestError.UnknownError);
        }
    }

    private async Task<UploadResponse<string, CertificateRequestError>> RetrieveCertificateAsync(string licenseKey, bool allowRecouple = true)
    {
        try
        {
            var dtoLicenseKeyRequest = new DtoLicenseKeyRequest
            {
                LicenseKey = licenseKey,
                HardwareId = GetHardwareId(),
                AllowRecouple = allowRecouple
            };

            var url = $"{_apiBaseUrl}/erc-certs/get-by-licensekey/";
            var response = await _httpClient.PostAsJsonAsync(url, dtoLicenseKeyRequest);

            var content = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                // Probeer de API error code uit de body te parsen en te mappen naar een enum
                var apiError = TryParseApiResponse(content);
                var errorCode = apiError?.Code ?? "UNKNOWN_ERROR";

                return UploadResponse<string, CertificateRequestError>.Fail(MapRenewalErrorCode(errorCode));
            }

            return UploadResponse<string, CertificateRequestError>.Success(content);
        }
        catch (HttpRequestException ex)
        {
            Log.Error("Error retrieving certificate. Message: {Message}", ex.Message);
            return UploadResponse<string, CertificateRequestError>.Fail(CertificateRequestError.HttpError);
        }
    }

    /// <summary>
    /// Vertaalt de foutcode van de erc-certs/get-by-licensekey/ endpoint naar een CertificateRequestError
    /// </summary>
    private CertificateRequestError MapRenewalErrorCode(string code) => code switch
    {
        "UNKNOWN_LICENSEKEY" => CertificateRequestError.UnknownLicenseKey,
        "HARDWARE_ID_USED_BEFORE" => CertificateRequestError.HardwareIdUsedBefore,
        "LICENSE_ALREADY_COUPLED" => CertificateRequestError.LicenseAlreadyCoupled,
        "SUBSCRIPTION_NOT_ACTIVE" => CertificateRequestError.SubscriptionNotActive,
        _ => CertificateRequestError.UnknownError
    };

    /// <summary>
    /// Probeert een JSON string te parsen als ApiResponse, geeft null terug bij mislukking
    /// </summary>
    private ApiResponse? TryParseApiResponse(string json)
    {
        try { return JsonConvert.DeserializeObject<ApiResponse>(json); }
        catch { return null; }
    }

    private string GetHardwareId()
    {
        if (!string.IsNullOrWhiteSpace(_fakeHardWareId))
        {
            return _fakeHardWareId;
        }

        string deviceId = "";
        try
        {
            // Probeert de unieke ID van het apparaat (afhankelijk van OS) te verkrijgen
            // Maakt hierbij gebruik van de DeviceId library.
            deviceId = new DeviceIdBuilder()
                .OnWindows(b => b.AddMachineName())
                .OnLinux(l => l
                    .AddCpuInfo()
                    .AddMotherboardSerialNumber()
                    .AddSystemDriveSerialNumber()
                    .AddProductUuid())
                .ToString();
            Log.Information("Found HardwareId: " + deviceId);

        }
        catch (Exception ex)
        {
            Log.Error(ex, "Could not get hardware id");
        }
        return deviceId ?? "hardware-id";
    }

    #endregion

    #region Private classes

    // Simpele class voor het parsen van de foutcode uit de API response.
    private class ApiResponse
    {
        public string? Code { get; set; }
    }

    #endregion
}
