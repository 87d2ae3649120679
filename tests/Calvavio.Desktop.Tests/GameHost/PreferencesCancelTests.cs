/*
 * Checks that RestoreOriginalSettings returns every edited preference to the value saved by
 * KeepOriginalSettings, including the selected server and password.
 */
using Calvavio.ErcGameHost;
using Calvavio.ErcGameHost.Types;
using Calvavio.ExternalUdpInterface;

namespace Calvavio.Desktop.Tests.GameHost;

public class PreferencesCancelTests
{
    // The preferences dialog edits the live model; its Cancel puts back what was kept when it opened.
    [Fact]
    public void CancelPutsBackTheSettingsKeptWhenTheDialogOpened()
    {
        // Kept in a variable so that the restored SelectedServer can be compared with it.
        var chosen = new DiscoveredServer { ComputerName = "ROOM-PC" };
        var model = new PreferencesViewModel { FullscreenStartMode = FullscreenStartMode.On, AutoStart = true, OverrideIdleTimeoutMinutes = 30,
            ShowNewVersionNotifications = false, SelectedServer = chosen, UsePassword = true, Password = "secret" };
        // This call is the snapshot point: it must come after the first values and before the
        // edits.
        model.KeepOriginalSettings();
        (model.FullscreenStartMode, model.AutoStart, model.OverrideIdleTimeoutMinutes, model.ShowNewVersionNotifications, model.SelectedServer, model.UsePassword, model.Password) =
            (FullscreenStartMode.Locked, false, 5, true, new DiscoveredServer { ComputerName = "OTHER" }, false, "");
        // Every property was changed, so any field the restore skips would fail the tuple
        // comparison.
        model.RestoreOriginalSettings();
        Assert.Equal((FullscreenStartMode.On, true, 30, false, chosen, true, "secret"),
            (model.FullscreenStartMode, model.AutoStart, model.OverrideIdleTimeoutMinutes, model.ShowNewVersionNotifications, model.SelectedServer, model.UsePassword, model.Password));
    }
}
