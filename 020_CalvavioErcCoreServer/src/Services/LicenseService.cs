/*
 * Keeps the server's license state. It asks the license manager to validate the stored
 * certificate, maps each outcome to an error type and a requested user action, and turns demo mode
 * on whenever no license is valid. StartAsync runs one check at once, then schedules a daily check
 * at a configured time and a single recheck three seconds later; checks run from these timers also
 * stop the modules when the license is invalid. An expired certificate starts a repeating renewal
 * timer, which keeps retrying until a renewal succeeds or a later check passes. GetLicenseInfo and
 * the activation methods read this shared state and report it to callers.
 */
using Microsoft.Extensions.Configuration;
using Calvavio.ErcBasics;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcCoreServer.Dtos;
using Calvavio.ErcCoreServer.Types;
using Calvavio.ErcLogics;
using Calvavio.Licensing.LicenseManager;
using Calvavio.Licensing.LicenseManager.Enums;
using Serilog;
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Calvavio.ErcCoreServer.Services
{
    public partial class LicenseService
    {
        /// <summary>
        /// Created only when LicenseManager:ServerUrl is set; otherwise it stays null.
        /// </summary>
        private readonly Calvavio.Licensing.LicenseManager.LicenseManager _licenseManager;
        private readonly ErcCoreService _ercCoreService;
        private readonly TimeSpan _checkTime;
        private readonly TimeSpan _initialRenewDelay;
        private readonly TimeSpan _renewInterval;
        private readonly int _warnBeforeDays;
        /// <summary>
        /// _checkTimer repeats daily, _recheckDelayTimer fires once, and _renewTimer exists only
        /// while a renewal is being retried.
        /// </summary>
        private Timer? _checkTimer;
        private Timer? _recheckDelayTimer;
        private Timer? _renewTimer;

        /// <summary>
        /// Result of the last manager check. These three fields are overwritten by each check,
        /// renewal attempt and error mapping, and they are read by the properties and by
        /// GetLicenseInfo.
        /// </summary>
        public DateTime? _expiryTime = null;
        public LicenseUserAction _requestedUserAction = LicenseUserAction.None;
        public LicenseErrorType _resultingError = LicenseErrorType.NoError;

        public bool WarnForExpiration
        {
            // True when a license is valid and its expiry lies inside the warning window. With 30
            // days, an expiry 20 days away gives true and one 40 days away gives false. A null
            // expiry gives false.
            get => LicenseValid && CurrentExpiry() is { } expiry && expiry < DateTimeOffset.Now.AddDays(_warnBeforeDays);
        }
        public bool LicenseValid
        {
            // Either source counts: the legacy result from the manager check, or any certificate
            // returned by ActiveCertificate().
            get => LegacyCertificateValid || ActiveCertificate() is not null;
        }

        /// <summary>
        /// A null _expiryTime compares as false, so there is no legacy validity without a
        /// successful check. Any error left by the last check also makes this false, even if the
        /// date is still in the future.
        /// </summary>
        private bool LegacyCertificateValid => _resultingError == LicenseErrorType.NoError && _expiryTime > DateTime.Now;

        public LicenseService(IConfiguration configuration, ErcCoreService ercCoreService, ILicenseSigningApiClient signingApiClient)
        {
            _ercCoreService = ercCoreService;
            _signingApiClient = signingApiClient;
            InitCertificates(configuration);
            string licenseManagerUrl = configuration.GetValue<string>($"LicenseManager:ServerUrl");
            if (!string.IsNullOrEmpty(licenseManagerUrl))
            {
                _licenseManager = new Calvavio.Licensing.LicenseManager.LicenseManager(Path.Combine(BasicInfo.StorageBasePath, BasicInfo.CoreConfigDir), licenseManagerUrl);
            }

            // The exact format needs two-digit hours, minutes and seconds, such as "03:00:00". A
            // value like "3:00:00", or no value at all, falls back to the default.
            if (!TimeSpan.TryParseExact(configuration["LicenseManager:ValidationTime"], "hh\\:mm\\:ss", CultureInfo.InvariantCulture, out _checkTime))
            {
                _checkTime = new TimeSpan(3, 0, 0); // default 03:00:00
                Log.Warning("Invalid or missing LicenseManager:ValidationTime. Using default 03:00:00.");
            }
            // Read through the configuration binder, with defaults of 15 seconds and 10 minutes
            // when the keys are absent.
            _initialRenewDelay = configuration.GetValue<TimeSpan>("LicenseManager:InitialRenewDelay", TimeSpan.FromSeconds(15));
            _renewInterval = configuration.GetValue<TimeSpan>("LicenseManager:RenewInterval", TimeSpan.FromMinutes(10));
            // Read as a nullable int so that a missing key yields 30 rather than 0.
            _warnBeforeDays = configuration.GetValue<int?>("LicenseManager:WarnBeforeExpirationDays") ?? 30;
        }

        public async Task StartAsync()
        {
            // First, check at startup
            await CheckCertificateAsync();

            // The next run is today at _checkTime, or tomorrow if that time has already passed. At
            // 14:30 with 03:00 configured, the due time is 12h30m. At exactly 03:00 it is zero and
            // the timer fires at once.
            DateTime now = DateTime.Now;
            DateTime runTimeToday = now.Date + _checkTime;
            if(now > runTimeToday)
            {
                runTimeToday = runTimeToday.AddDays(1);
            }
            TimeSpan dueTime = runTimeToday - now;

            // After the first run it repeats every 24 hours.
            _checkTimer = new Timer(async _ => await CheckCertificateTimerEvent(), null, dueTime, TimeSpan.FromDays(1));
            Log.Information("License check scheduled for {Time} daily", _checkTime);

            // One-shot: the infinite period makes it fire once. It runs a further check that,
            // unlike the startup check, can stop the modules.
            _recheckDelayTimer = new Timer(async _ => await CheckCertificateTimerEvent(), null, TimeSpan.FromSeconds(3), Timeout.InfiniteTimeSpan);
            Log.Information("Recheck scheduled in 3 seconds");
        }

        public Task StopAsync()
        {
            // Disposing prevents further callbacks, but a callback that is already running may
            // still finish.
            _checkTimer?.Dispose();
            _renewTimer?.Dispose();
            return Task.CompletedTask;
        }

        #region Internals

        private async Task CheckCertificateAsync(bool allowRecouple = false)
        {
            try
            {
                // Reset first so that a previous failure does not linger when this check succeeds
                // or hits an unmapped error code.
                _resultingError = LicenseErrorType.NoError;
                _requestedUserAction = LicenseUserAction.None;

                // check certificate
                UploadResponse<LicenseInfo, ValidationError> result = await _licenseManager.GetLicenseInfoFromCertificateAsync();
                if (result.IsSuccess)
                {
                    LicenseInfo licenseInfo = result.Value!;
                    // Set before LicenseValid is read, so the log line reflects the new expiry.
                    _expiryTime = licenseInfo.CertificateExpiry;
                    if(LicenseValid)
                    {
                        Log.Information("Certificate check succeeded. Expires at {Expiry}", _expiryTime);
                    } else
                    {
                        Log.Warning("Certificate expired at {Expiry}.", _expiryTime);
                    }
                    // A successful read ends any renewal retry loop.
                    _renewTimer?.Dispose();
                }
                else
                {
                    Log.Warning("Certificate check failed: {ErrorCode}", result.ErrorCode);
                    switch (result.ErrorCode)
                    {
                        case ValidationError.NoCertificateFound:
                            _resultingError = LicenseErrorType.NoCertificate;
                            _requestedUserAction = LicenseUserAction.Activate;
                            break;
                        case ValidationError.ErrorDeserializingCertificate:
                        case ValidationError.InvalidSignature:
                        case ValidationError.IncorrectHardwareId:
                            _resultingError = LicenseErrorType.CertificateCorrupt;
                            _requestedUserAction = LicenseUserAction.Activate;
                            break;
                        // Leaves the error at NoError and relies on the renewal timer. The step
                        // after the try block still asks for activation if nothing else makes the
                        // license valid.
                        case ValidationError.ExpiredCertificate:
                            StartCertificateRenewal();
                            break;
                        case ValidationError.UnknownError:
                            _resultingError = LicenseErrorType.UnknownError;
                            _requestedUserAction = LicenseUserAction.Activate;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unhandled exception during license check.");
            }

            // Runs even after an exception, so demo mode always follows the final validity.
            // ActiveCertificate() can keep the license valid even when the manager check failed.
            if (!LicenseValid)
            {
                _requestedUserAction = LicenseUserAction.Activate;
            }
            LogicMaster.Instance.SetDemoMode(!LicenseValid);
        }

        private void StartCertificateRenewal()
        {
            // The old timer is disposed first so that repeated expiry results keep just one
            // renewal loop. The first attempt comes after _initialRenewDelay (15 s by default),
            // then one every _renewInterval (10 min by default).
            _renewTimer?.Dispose();
            _renewTimer = new Timer(async _ => await TryRenewCertificateAsync(), null, _initialRenewDelay, _renewInterval);
            Log.Information("Scheduled license renewal attempts every {Interval}, starting in {InitialDelay}", _renewInterval, _initialRenewDelay);
        }

        private async Task TryRenewCertificateAsync(bool allowRecouple = false)
        {
            UploadResponse<bool, CertificateRequestError> requestResult = await _licenseManager.RenewCertificateAsync(allowRecouple);

            // On success the loop stops and a fresh check reloads the expiry. On failure the timer
            // stays active, so the attempt repeats after the next interval.
            if (requestResult.IsSuccess == true)
            {
                Log.Information("Certificate renewal succeeded.");
                _renewTimer?.Dispose();
                await CheckCertificateAsync();
            }
            else
            {
                Log.Warning("Certificate renewal failed: {ErrorCode}", requestResult.ErrorCode);
                ProcessCertificateRequestError(requestResult, false);
            }
        }

        /// <summary>
        /// Maps a certificate request failure onto the shared state, and isActivation selects
        /// between the activation and renewal variants. Coupling conflicts ask for MoveLicense
        /// during renewal but Activate during activation, and an inactive subscription asks for no
        /// user action. Codes that are not listed leave the state as it was.
        /// </summary>
        private void ProcessCertificateRequestError(UploadResponse<bool, CertificateRequestError> requestResult, bool isActivation)
        {
            switch (requestResult.ErrorCode)
            {
                case CertificateRequestError.SubscriptionNotActive:
                    _resultingError = LicenseErrorType.SubscriptionNotActive;
                    _requestedUserAction = LicenseUserAction.None;
                    break;
                case CertificateRequestError.UnknownLicenseKey:
                    _resultingError = LicenseErrorType.UnknownLicenseKey;
                    _requestedUserAction = LicenseUserAction.Activate;
                    break;
                case CertificateRequestError.ErrorDeserializingCertificate:
                    _resultingError = LicenseErrorType.CertificateCorrupt;
                    _requestedUserAction = LicenseUserAction.Activate;
                    break;
                case CertificateRequestError.HttpError:
                    _resultingError = isActivation ? LicenseErrorType.HttpErrorOnActivate : LicenseErrorType.HttpErrorOnRenew;
                    _requestedUserAction = LicenseUserAction.Activate;
                    break;
                case CertificateRequestError.NoCertificateFound:
                    _resultingError = LicenseErrorType.NoCertificate;
                    _requestedUserAction = LicenseUserAction.Activate;
                    break;
                case CertificateRequestError.LicenseAlreadyCoupled:
                    _resultingError = LicenseErrorType.LicenseAlreadyCoupled;
                    if (isActivation)
                    {
                        _requestedUserAction = LicenseUserAction.Activate;
                    }
                    else
                    {
                        _requestedUserAction = LicenseUserAction.MoveLicense;
                    }
                    break;
                case CertificateRequestError.HardwareIdUsedBefore:
                    _resultingError = LicenseErrorType.HardwareIdUsedBefore;
                    if (isActivation)
                    {
                        _requestedUserAction = LicenseUserAction.Activate;
                    }
                    else
                    {
                        _requestedUserAction = LicenseUserAction.MoveLicense;
                    }
                    break;
            }
        }

        /// <summary>
        /// Shared by both timers. Exceptions are logged here so they do not escape the timer
        /// callback.
        /// </summary>
        private async Task CheckCertificateTimerEvent()
        {
            try
            {
                await CheckCertificateAsync();
                if (!LicenseValid)
                {
                    _ercCoreService.StopModules();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unexpected error during license timer event.");
            }
        }

        #endregion

        #region Public

        /// <summary>
        /// Starts the activation with a licence key: a signature request whose code the licensing
        /// server gives (TryVerifySignatureAndStoreOnline) or the user types (TryVerifySignatureAndStore).
        /// </summary>
        public DtoQRRequest TryActivate(string activationKey)
        {
            // Rejects null, empty or whitespace-only keys with BadRequest before any request is
            // built.
            if (string.IsNullOrWhiteSpace(activationKey))
                throw new ServiceException(Types.ServiceResult.BadRequest, "An activation key is required");
            // ServiceExceptions from CreateSignatureRequest pass through unchanged; any other
            // exception is wrapped as InternalError.
            try
            {
                return CreateSignatureRequest(activationKey);
            }
            catch (Exception ex) when (ex is not ServiceException)
            {
                throw new ServiceException(Types.ServiceResult.InternalError, "Exception trying to activate license", ex);
            }
        }

        /// <summary>A signature request for a new certificate with the stored activation key.</summary>
        public DtoQRRequest TryRenewCertificate()
        {
            // Fails with BadRequest when no key is stored, before any request is built.
            string? activationKey = CurrentActivationKey;
            if (string.IsNullOrWhiteSpace(activationKey))
                throw new ServiceException(Types.ServiceResult.BadRequest, "No activation key is stored to renew the certificate with");
            try
            {
                return CreateSignatureRequest(activationKey);
            }
            catch (Exception ex) when (ex is not ServiceException)
            {
                throw new ServiceException(Types.ServiceResult.InternalError, "Exception trying to renew certificate", ex);
            }
        }

        public DtoLicenseInfo GetLicenseInfo()
        {
            try
            {
                // Works on local copies so the reported values can be adjusted without changing
                // the stored state.
                LicenseUserAction requestedUserAction = _requestedUserAction;
                LicenseErrorType resultingError = _resultingError;
                ActiveLicenseCertificate? certificate = ActiveCertificate();
                // A valid active certificate overrides any error or action left by the manager
                // check.
                if (certificate is not null)
                {
                    requestedUserAction = LicenseUserAction.None;
                    resultingError = LicenseErrorType.NoError;
                }
                // Renewal is suggested only when nothing more urgent is requested. For example, an
                // expiry 10 days away with the default 30-day window yields RenewCertificate.
                if (WarnForExpiration && requestedUserAction == LicenseUserAction.None)
                {
                    requestedUserAction = LicenseUserAction.RenewCertificate;
                }

                // CertificateKind falls back to "legacy" only when the legacy result is valid. The
                // renewal message is included only for online certificates, and both enums are
                // reported by name.
                return new DtoLicenseInfo()
                {
                    CertificateKind = certificate?.Kind ?? (LegacyCertificateValid ? "legacy" : null),
                    LicenseActive = LicenseValid,
                    ExpiryTime = CurrentExpiry(),
                    OfflineCertificateV2Available = OfflineCertificateV2Available,
                    RenewalAttentionMessage = certificate?.Kind == "online" ? _onlineRenewalFailure : null,
                    WarnForExpiration = WarnForExpiration,
                    RequestedUserAction = requestedUserAction.ToString(),
                    CurrentError = resultingError.ToString(),
                };
            }
            catch (Exception ex)
            {
                // Any exception, including a ServiceException, is rewrapped here as InternalError.
                throw new ServiceException(Types.ServiceResult.InternalError, "Exception getting license info", ex);
            }
        }

        #endregion
    }
}
