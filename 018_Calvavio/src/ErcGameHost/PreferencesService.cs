/*
 * Saves and restores the preferences view model through a JSON file under the storage base path.
 * StorePreferences snapshots the model into a Preferences record and encrypts the password for the
 * current Windows user. LoadPreferences copies values back, clamps the idle timeout and reselects
 * the server by computer name. It turns an unreadable password into "no password" rather than
 * failing.
 */
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Calvavio.ErcBasics;
using Calvavio.ErcGameHost.Models;

namespace Calvavio.ErcGameHost;

public class PreferencesService
{
    private readonly string _preferencesFile;
    private readonly PreferencesViewModel _model;

    public PreferencesService(PreferencesViewModel model)
    {
        _preferencesFile = Path.Combine(BasicInfo.StorageBasePath, "ErcGameHostPreferences.json");
        _model = model;
    }

    public void StorePreferences()
    {
        var preferences = new Preferences
        {
            FullscreenStartMode = _model.FullscreenStartMode,
            AutoStart = _model.AutoStart,
            OverrideIdleTimeoutMinutes = _model.OverrideIdleTimeoutMinutes,
            ShowNewVersionNotifications = _model.ShowNewVersionNotifications,
            ServerComputerName = _model.SelectedServer?.ComputerName,
            Password = _model.UsePassword && !string.IsNullOrEmpty(_model.Password)
                ? EncryptPassword(_model.Password)
                : string.Empty
        };

        var json = JsonConvert.SerializeObject(preferences, Formatting.Indented);
        File.WriteAllText(_preferencesFile, json);
    }

    public void LoadPreferences()
    {
        // A missing file leaves the model unchanged. Read or JSON errors are not caught here.
        if (File.Exists(_preferencesFile))
        {
            var json = File.ReadAllText(_preferencesFile);
            var preferences = JsonConvert.DeserializeObject<Preferences>(json);
            if (preferences != null)
            {
                _model.FullscreenStartMode = preferences.FullscreenStartMode;
                _model.AutoStart = preferences.AutoStart;
                // Keeps the value between 1 and 1440 minutes: 0 becomes 1, and 5000 becomes 1440.
                _model.OverrideIdleTimeoutMinutes = Math.Clamp(preferences.OverrideIdleTimeoutMinutes, 1, 1440);
                _model.ShowNewVersionNotifications = preferences.ShowNewVersionNotifications;

                var server = _model.ErcConnectorModel.DiscoveredServers
                    .FirstOrDefault(x => x.ComputerName == preferences.ServerComputerName);

                // An undiscovered server is added as a placeholder with IpAddress "Undefined" and
                // port 0, so the saved choice still appears selected. An empty name leaves the
                // server null, which clears SelectedServer.
                if (server is null && !string.IsNullOrEmpty(preferences.ServerComputerName))
                {
                    server = new() { ComputerName = preferences.ServerComputerName, IpAddress = "Undefined", PortNumber = 0 };
                    _model.ErcConnectorModel.DiscoveredServers.Add(server);
                }

                _model.SelectedServer = server;

                if (!string.IsNullOrEmpty(preferences.Password))
                {
                    try
                    {
                        _model.Password = DecryptPassword(preferences.Password);
                        _model.UsePassword = true;
                    }
                    catch
                    {
                        _model.Password = string.Empty;
                        _model.UsePassword = false;
                    }
                }
                else
                {
                    _model.Password = string.Empty;
                    _model.UsePassword = false;
                }
            }
        }
    }

    private static string EncryptPassword(string plainText)
    {
        if (string.IsNullOrEmpty(plainText)) return string.Empty;
        var plainBytes = Encoding.UTF8.GetBytes(plainText);
        // CurrentUser scope without extra entropy means only the same Windows account can decrypt
        // it. Base64 makes the bytes storable in JSON.
        var encrypted = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(encrypted);
    }

    private static string DecryptPassword(string encryptedText)
    {
        if (string.IsNullOrEmpty(encryptedText)) return string.Empty;
        var encryptedBytes = Convert.FromBase64String(encryptedText);
        var plainBytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(plainBytes);
    }
}
