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

    /// <summary>
    /// The core chosen in the preferences is kept by name; its address comes with the discovery's
    /// answer (requests every 3 s), waited for up to ten seconds before the setting "Core:Url" is
    /// taken instead.
    /// </summary>
    private partial async Task WaitForPreferredCoreAsync()
    {
        for (int i = 0; i < 40 && Preferences.SelectedServer is { } server && !System.Net.IPAddress.TryParse(server.IpAddress, out _); i++)
            await Task.Delay(250);
    }

    partial void GetOverrideIdleTimeout(ref int minutes) => minutes = Preferences.OverrideIdleTimeoutMinutes;

    public void StorePreferences() => _preferencesService.StorePreferences();
}
