/*
 * Settings record written to JSON by PreferencesService. Password holds DPAPI-encrypted Base64
 * text, not plain text.
 */
using Calvavio.ErcGameHost.Types;

namespace Calvavio.ErcGameHost;

public class Preferences
{
    public string? ServerComputerName { get; set; }
    public FullscreenStartMode FullscreenStartMode { get; set; }
    public bool AutoStart { get; set; }
    public string? Password { get; set; }
    public bool ShowNewVersionNotifications { get; set; } = true;
    public int OverrideIdleTimeoutMinutes { get; set; } = 1;
}
