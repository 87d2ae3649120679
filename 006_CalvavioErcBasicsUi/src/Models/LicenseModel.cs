/*
 * Holds a Core server's license state for data binding. UpdateFromDto copies a license DTO into
 * the bindable properties, then UpdateMessages asks LicensePresentation for title, guidance,
 * expiry warning and the offline-renewal flag and raises change events for every derived property,
 * since those are computed on read and have no notifying setters. MarkUnavailable clears
 * availability so the flags and messages fall back to their unavailable forms.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcCoreWebClient;

namespace Calvavio.ErcBasicsUi.Models
{
    public class LicenseModel : INotifyPropertyChanged
    {
        private bool _licenseActive;
        private bool _statusAvailable;
        /// <summary>
        /// Null when the Core reported no kind; compared with strings such as emergency and shown
        /// as not reported in CertificateDetails.
        /// </summary>
        private string _certificateKind;
        /// <summary>
        /// DateTime.MinValue stands for no reported expiry.
        /// </summary>
        private DateTime _expiryTime;
        private bool _warnForExpiration;
        private CertificateUserAction _requestedUserAction;
        private CertificateErrorType _currentError;
        private string _shortMessage;
        private string _longMessage;
        private bool _offlineCertificateV2Available;
        private string _renewalAttentionMessage;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Computes messages at once, so a fresh model already carries the unavailable title and
        /// guidance.
        /// </summary>
        public LicenseModel()
        {
            UpdateMessages();
        }

        public bool LicenseActive
        {
            get => _licenseActive;
            set
            {
                // Each setter raises PropertyChanged only when the value actually changes;
                // CallerMemberName supplies the property name.
                if (_licenseActive != value)
                {
                    _licenseActive = value;
                    OnPropertyChanged();
                }
            }
        }

        public DateTime ExpiryTime
        {
            get => _expiryTime;
            set
            {
                if (_expiryTime != value)
                {
                    _expiryTime = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool WarnForExpiration
        {
            get => _warnForExpiration;
            set
            {
                if (_warnForExpiration != value)
                {
                    _warnForExpiration = value;
                    OnPropertyChanged();
                }
            }
        }

        public CertificateUserAction RequestedUserAction
        {
            get => _requestedUserAction;
            set
            {
                if (_requestedUserAction != value)
                {
                    _requestedUserAction = value;
                    OnPropertyChanged();
                }
            }
        }

        public CertificateErrorType CurrentError
        {
            get => _currentError;
            set
            {
                if (_currentError != value)
                {
                    _currentError = value;
                    OnPropertyChanged();
                }
            }
        }

        public string ShortMessage
        {
            get => _shortMessage;
            set
            {
                if (_shortMessage != value)
                {
                    _shortMessage = value;
                    OnPropertyChanged();
                }
            }
        }

        public string LongMessage
        {
            get => _longMessage;
            set
            {
                if (_longMessage != value)
                {
                    _longMessage = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool OfflineCertificateV2Available
        {
            get => _offlineCertificateV2Available;
            set
            {
                if (_offlineCertificateV2Available != value)
                {
                    _offlineCertificateV2Available = value;
                    OnPropertyChanged();
                }
            }
        }

        public string RenewalAttentionMessage
        {
            get => _renewalAttentionMessage;
            set
            {
                if (_renewalAttentionMessage != value)
                {
                    _renewalAttentionMessage = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Set only by UpdateMessages, which also raises its change event.
        /// </summary>
        public string ExpiryWarning { get; private set; } = "";

        public void UpdateFromDto(DtoLicenseInfo dto)
        {
            // Availability is set first because UpdateMessages and every derived flag read it.
            _statusAvailable = true;
            _certificateKind = dto.CertificateKind;
            // Each of these setters notifies listeners immediately, before UpdateMessages runs, so
            // a handler here still sees the previous messages and derived flags.
            LicenseActive = dto.LicenseActive;
            ExpiryTime = dto.ExpiryTime?.UtcDateTime ?? DateTime.MinValue;
            WarnForExpiration = dto.WarnForExpiration;
            OfflineCertificateV2Available = dto.OfflineCertificateV2Available;
            RenewalAttentionMessage = dto.RenewalAttentionMessage;
            // Unknown or null strings fall back to None and NoError instead of throwing.
            RequestedUserAction = Enum.TryParse(dto.RequestedUserAction, out CertificateUserAction userAction)
                ? userAction : CertificateUserAction.None;
            CurrentError = Enum.TryParse(dto.CurrentError, out CertificateErrorType error)
                ? error : CertificateErrorType.NoError;
            // Messages use the current UTC time, so the day count in the expiry text changes only
            // when this or MarkUnavailable runs again.
            UpdateMessages();
        }
        public bool StatusAvailable => _statusAvailable;
        public string CertificateKind => _certificateKind;

        public bool ShowEmergency => _statusAvailable && !LicenseActive;

        public bool ShowOfflineRenewal { get; private set; }

        public bool HasExpiryWarning => !string.IsNullOrEmpty(ExpiryWarning);

        /// <summary>
        /// Warns for an active license when any of these holds: a computed expiry warning, the
        /// server's own warning flag, a renewal attention text, a requested user action, or an
        /// emergency certificate.
        /// </summary>
        public bool ShowCertificateWarning =>
            _statusAvailable && LicenseActive &&
            (HasExpiryWarning || WarnForExpiration ||
             !string.IsNullOrWhiteSpace(RenewalAttentionMessage) ||
             RequestedUserAction != CertificateUserAction.None ||
             _certificateKind == "emergency");

        public bool ShowCertificateSuccess =>
            _statusAvailable && LicenseActive && !ShowCertificateWarning;

        public bool ShowCertificateError =>
            _statusAvailable && !LicenseActive;

        /// <summary>
        /// Priority: the renewal attention text plus the local expiry time; else, with no expiry
        /// warning, the short and long messages; else the expiry warning. Empty whenever neither
        /// the warning nor the error state applies.
        /// </summary>
        public string AttentionMessage =>
            (ShowCertificateWarning || ShowCertificateError) &&
            !string.IsNullOrWhiteSpace(RenewalAttentionMessage)
            ? $"{RenewalAttentionMessage} License valid until {ExpiryTime.ToLocalTime():g}."
            : (ShowCertificateWarning || ShowCertificateError) && !HasExpiryWarning
            ? ShortMessage + " " + LongMessage
            : ShowCertificateWarning || ShowCertificateError
            ? ExpiryWarning : "";

        /// <summary>
        /// Unavailable status hides every detail, even values kept from an earlier update.
        /// </summary>
        public string CertificateDetails =>
            _statusAvailable ?
            $"Type: {_certificateKind ?? "Not reported by this Core"}\n" +
            $"Certificate valid until: {(ExpiryTime == DateTime.MinValue ? "Not reported" : ExpiryTime.ToLocalTime().ToString("g"))}\n" +
            $"Status: {CurrentError}" : "Status unavailable.";

        public void MarkUnavailable()
        {
            // Kind, expiry and error keep their values; only the availability flag and
            // LicenseActive are cleared.
            _statusAvailable = false;
            LicenseActive = false;
            UpdateMessages();
        }

        private void UpdateMessages()
        {
            var presentation = LicensePresentation.Create(
                _statusAvailable, LicenseActive, _certificateKind,
                ExpiryTime, CurrentError.ToString(),
                RenewalAttentionMessage, DateTime.UtcNow);
            ShortMessage = presentation.Title;
            LongMessage = presentation.Guidance;
            ExpiryWarning = presentation.ExpiryWarning;
            ShowOfflineRenewal = presentation.ShowOfflineRenewal;
            // Every property computed from other state must be listed here, or bound views will
            // not refresh it.
            foreach (string property in new[] {
                nameof(StatusAvailable), nameof(CertificateKind), nameof(ShowEmergency), nameof(ShowOfflineRenewal),
                nameof(ExpiryWarning), nameof(HasExpiryWarning), nameof(CertificateDetails),
                nameof(ShowCertificateWarning), nameof(ShowCertificateSuccess),
                nameof(ShowCertificateError), nameof(AttentionMessage) })
                OnPropertyChanged(property);
        }
    }
}
