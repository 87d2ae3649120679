/*
 * Bindable holder for the running application's type and version, the server's version, update and
 * mismatch flags and their notification texts. It has no logic of its own: callers set each
 * property, and every setter raises PropertyChanged only when the new value differs, so setting
 * one property never updates or notifies another.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcBasicsUi.Models
{
    public class VersionModel : INotifyPropertyChanged
    {
        private ApplicationType _applicationType;
        /// <summary>
        /// Versions start as null, while the notification texts below start empty, so bound views
        /// see different initial values for the two groups.
        /// </summary>
        private string _applicationVersion;
        private string _serverVersion;

        private string _appUpdateNotification = string.Empty;
        private string _serverUpdateNotification = string.Empty;
        private string _serverMismatchNotification = string.Empty;
        private string _availableDownloadInfo = string.Empty;
        /// <summary>
        /// Nullable flags have three states; null differs from false, so a change between them
        /// raises an event.
        /// </summary>
        private bool? _isNewerAppVersionAvailable;
        private bool? _isNewerServerVersionAvailable;
        private bool? _isMismatchWithServer;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters pass no argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Starts at the enum's zero value until assigned.
        /// </summary>
        public ApplicationType ApplicationType
        {
            get => _applicationType;
            set
            {
                if (_applicationType != value)
                {
                    _applicationType = value;
                    OnPropertyChanged();
                }
            }
        }

        public string ApplicationVersion
        {
            get => _applicationVersion;
            set
            {
                // String comparison here is by value and case-sensitive, so reassigning equal text
                // raises no event.
                if (_applicationVersion != value)
                {
                    _applicationVersion = value;
                    OnPropertyChanged();
                }
            }
        }

        public string ServerVersion
        {
            get => _serverVersion;
            set
            {
                if (_serverVersion != value)
                {
                    _serverVersion = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool? IsNewerAppVersionAvailable
        {
            get => _isNewerAppVersionAvailable;
            set
            {
                // Lifted comparison on bool? treats null and false as unequal.
                if (_isNewerAppVersionAvailable != value)
                {
                    _isNewerAppVersionAvailable = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool? IsNewerServerVersionAvailable
        {
            get => _isNewerServerVersionAvailable;
            set
            {
                if (_isNewerServerVersionAvailable != value)
                {
                    _isNewerServerVersionAvailable = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Set independently of the two update flags; nothing here derives one from the others.
        /// </summary>
        public bool? IsMismatchWithServer
        {
            get => _isMismatchWithServer;
            set
            {
                if (_isMismatchWithServer != value)
                {
                    _isMismatchWithServer = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// An empty string is the initial value; setting null counts as a change from it and raises
        /// an event.
        /// </summary>
        public string AppUpdateNotification
        {
            get => _appUpdateNotification;
            set
            {
                if (_appUpdateNotification != value)
                {
                    _appUpdateNotification = value;
                    OnPropertyChanged();
                }
            }
        }

        public string ServerUpdateNotification
        {
            get => _serverUpdateNotification;
            set
            {
                if (_serverUpdateNotification != value)
                {
                    _serverUpdateNotification = value;
                    OnPropertyChanged();
                }
            }
        }

        public string ServerMismatchNotification
        {
            get => _serverMismatchNotification;
            set
            {
                if (_serverMismatchNotification != value)
                {
                    _serverMismatchNotification = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Like the other texts, stays empty until a caller assigns it; nothing in this class fills
        /// it.
        /// </summary>
        public string AvailableDownloadInfo
        {
            get => _availableDownloadInfo;
            set
            {
                if (_availableDownloadInfo != value)
                {
                    _availableDownloadInfo = value;
                    OnPropertyChanged();
                }
            }
        }
    }
}
