/*
 * RoomManager's preferences: loaded at start and stored after the preferences dialog
 * (PreferencesService); they choose the core server and the automatic start.
 */
namespace Calvavio.ErcGameHost;

internal partial class RoomManager
{
    private PreferencesService _preferencesService = null!;

    public PreferencesViewModel Preferences { get; } = new();

    partial void CreatePreferences() => _preferencesService = new PreferencesService(Preferences);

    partial void LoadPreferences() => _preferencesService.LoadPreferences();

    /// <summary>
    /// The core chosen in the preferences, once the discovery knows its address.
    /// </summary>
    partial void GetPreferredCore(ref string? baseUrl, ref bool autoStart)
    {
        var server = Preferences.SelectedServer;
        if (server != null && System.Net.IPAddress.TryParse(server.IpAddress, out _))
            baseUrl = $"http://{server.IpAddress}:{server.PortNumber}/";
        autoStart = Preferences.AutoStart;
    }

    partial void GetOverrideIdleTimeout(ref int minutes) => minutes = Preferences.OverrideIdleTimeoutMinutes;

    public void StorePreferences() => _preferencesService.StorePreferences();
}
