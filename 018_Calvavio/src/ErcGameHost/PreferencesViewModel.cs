/*
 * Backs the preferences dialog, which edits this model directly. It exposes the connection,
 * version, cloud and license models from their singletons next to the editable settings, each of
 * which raises a change event. The expected order is KeepOriginalSettings when the dialog opens,
 * then AcceptChanges on OK or RestoreOriginalSettings on Cancel. AcceptChanges checks a new or
 * changed password and asks for it to be confirmed in a PasswordDialog.
 */
using Calvavio.ErcDesigner.Services.Cloud;
using Calvavio.ErcBasicsUi.Helpers;
using Calvavio.ErcBasicsUi.Models;
using Calvavio.ExternalUdpInterface;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Calvavio.ErcGameHost.CoreConnection;
using Calvavio.ErcGameHost.Dialogs;
using Calvavio.ErcGameHost.Services;
using Calvavio.ErcGameHost.Types;

namespace Calvavio.ErcGameHost
{
    public class PreferencesViewModel : INotifyPropertyChanged
    {
        public PreferencesViewModel() { }
        public ErcConnectorModel ErcConnectorModel => ConnectionService.Instance.ErcConnectorModel;
        public VersionModel VersionModel => VersionChecker.Instance.VersionModel;
        public CloudConnectionState Cloud => CloudConnectionState.Instance;
        public LicenseModel LicenseModel => ConnectionService.Instance.LicenseModel;
        /// <summary>
        /// Call before editing starts so a later accept can tell whether the password settings
        /// changed, and a cancel can put every setting back (RestoreOriginalSettings).
        /// </summary>
        public void KeepOriginalSettings()
        {
            _orgUsePassword = _usePassword;
            _orgPassword = _password;
            // The tuple order must match the deconstruction in RestoreOriginalSettings and the
            // _orgSettings field type.
            _orgSettings = (FullscreenStartMode, AutoStart, OverrideIdleTimeoutMinutes, ShowNewVersionNotifications, SelectedServer);
        }

        /// <summary>
        /// The dialog edits this model directly; its Cancel puts back the settings kept when it
        /// opened.
        /// </summary>
        public void RestoreOriginalSettings()
        {
            (FullscreenStartMode, AutoStart, OverrideIdleTimeoutMinutes, ShowNewVersionNotifications, SelectedServer) = _orgSettings;
            // The values are restored through the setters, so bound controls receive change
            // events.
            UsePassword = _orgUsePassword;
            Password = _orgPassword;
        }
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private FullscreenStartMode _fullscreenStartMode;
        public FullscreenStartMode FullscreenStartMode
        {
            get => _fullscreenStartMode;
            set
            {
                if (_fullscreenStartMode != value)
                {
                    _fullscreenStartMode = value;
                    OnPropertyChanged();
                }
            }
        }

        // Idle timeout in minutes
        private int _overrideIdleTimeoutMinutes = 1;
        public int OverrideIdleTimeoutMinutes
        {
            get => _overrideIdleTimeoutMinutes;
            set
            {
                // The range is 1 to 1440, the minutes in a day. Out-of-range values throw and
                // leave the previous value in place.
                if (value < 1 || value > 1440)
                {
                    throw new ArgumentOutOfRangeException(nameof(value), "Enter a whole number from 1 to 1440 minutes.");
                }
                int stepInMinutes = value;
                if (_overrideIdleTimeoutMinutes != stepInMinutes)
                {
                    _overrideIdleTimeoutMinutes = stepInMinutes;
                    OnPropertyChanged();
                }
            }
        }

        // Auto Start checkbox
        private bool _autoStart;
        public bool AutoStart
        {
            get => _autoStart;
            set
            {
                if (_autoStart != value)
                {
                    _autoStart = value;
                    OnPropertyChanged();
                }
            }
        }

        private bool _showNewVersionNotifications = true;
        public bool ShowNewVersionNotifications
        {
            get => _showNewVersionNotifications;
            set
            {
                if (_showNewVersionNotifications != value)
                {
                    _showNewVersionNotifications = value;
                    OnPropertyChanged();
                }
            }
        }

        // Use Password checkbox
        private bool _usePassword;
        public bool UsePassword
        {
            get => _usePassword;
            set
            {
                if (_usePassword != value)
                {
                    _usePassword = value;
                    OnPropertyChanged();
                }
            }
        }

        // Password field (only enabled when UsePassword is true)
        private string _password;
        /// <summary>
        /// Stays null until it is first set.
        /// </summary>
        public string Password
        {
            get => _password;
            set
            {
                if (_password != value)
                {
                    _password = value;
                    OnPropertyChanged();
                }
            }
        }

        private bool _orgUsePassword;
        private string _orgPassword;
        /// <summary>
        /// Holds a snapshot of FullscreenStartMode, AutoStart, OverrideIdleTimeoutMinutes,
        /// ShowNewVersionNotifications and SelectedServer, in that order.
        /// </summary>
        private (FullscreenStartMode, bool, int, bool, DiscoveredServer) _orgSettings;

        private DiscoveredServer _selectedServer;
        public DiscoveredServer SelectedServer
        {
            get => _selectedServer;
            set
            {
                if (_selectedServer != value)
                {
                    _selectedServer = value;
                    OnPropertyChanged();
                }
            }
        }
        /// <summary>
        /// Returns true without a dialog when no password is used or the password setting is
        /// unchanged. For example, keeping "abcd" switched on passes straight through, while
        /// switching on with "ab" shows a warning and returns false.
        /// </summary>
        public bool AcceptChanges()
        {
            if (_usePassword)
            {
                if (!_orgUsePassword || _orgPassword != _password)
                {
                    // Validate password if needed
                    if (string.IsNullOrEmpty(_password) || _password.Length < 4 || _password.Contains('\t') || _password.Contains(' '))
                    {
                        MessageBox.Show("Password must be at least 4 characters and cannot contain spaces.",
                            "Invalid Password", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return false;
                    }
                    var passDialog = new PasswordDialog(_password)
                    {
                        Owner = System.Windows.Application.Current.MainWindow
                    };
                    // ShowDialog returns a nullable bool; only true accepts, so closing the dialog
                    // any other way rejects the change.
                    return passDialog.ShowDialog() == true;
                }
            }
            return true;
        }
    }
}
