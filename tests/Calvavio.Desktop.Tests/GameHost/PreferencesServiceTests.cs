using Calvavio.ErcBasics;
using Calvavio.ErcGameHost;
using Calvavio.ErcGameHost.Types;
using Calvavio.ExternalUdpInterface;

namespace Calvavio.Desktop.Tests.GameHost;

// The preferences file sits under the process-wide BasicInfo.StorageBasePath, which the in-process cores set too.
[CollectionDefinition("StorageBasePath", DisableParallelization = true)]
public class StorageBasePathCollection;

[Collection("StorageBasePath")]
public class PreferencesServiceTests
{
    [Fact]
    public void PreferencesAreStoredAndReadBackAndAnUnreadablePasswordBecomesNoPassword()
    {
        var previous = BasicInfo.StorageBasePath;
        BasicInfo.StorageBasePath = Directory.CreateTempSubdirectory("erc-gamehost-").FullName;
        try
        {
            // Without a password nothing is protected with the Windows user's key (DPAPI), so this runs anywhere.
            new PreferencesService(new PreferencesViewModel
            {
                FullscreenStartMode = FullscreenStartMode.Locked, AutoStart = true, OverrideIdleTimeoutMinutes = 30,
                ShowNewVersionNotifications = false, SelectedServer = new DiscoveredServer { ComputerName = "ROOM-PC" }
            }).StorePreferences();
            var read = new PreferencesViewModel();
            new PreferencesService(read).LoadPreferences();
            Assert.Equal((FullscreenStartMode.Locked, true, 30, false, false), (read.FullscreenStartMode, read.AutoStart, read.OverrideIdleTimeoutMinutes, read.ShowNewVersionNotifications, read.UsePassword));
            // A server not discovered yet stays selected as a placeholder without an address.
            Assert.Equal(("ROOM-PC", "Undefined"), (read.SelectedServer.ComputerName, read.SelectedServer.IpAddress));

            File.WriteAllText(Path.Combine(BasicInfo.StorageBasePath, "ErcGameHostPreferences.json"), """{ "Password": "AAAA", "OverrideIdleTimeoutMinutes": 5000 }""");
            read.UsePassword = true;
            new PreferencesService(read).LoadPreferences();
            Assert.Equal((false, "", 1440), (read.UsePassword, read.Password, read.OverrideIdleTimeoutMinutes));
        }
        finally
        {
            Directory.Delete(BasicInfo.StorageBasePath, true);
            BasicInfo.StorageBasePath = previous;
        }
    }
}
