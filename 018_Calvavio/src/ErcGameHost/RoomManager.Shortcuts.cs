/*
 * RoomManager's keyboard shortcuts: the quick controls of the loaded configuration, cleared (and
 * held microphones released) when no configuration runs. The shortcut table holds WPF keys, so
 * the window that handles the keys (MainWindow) applies them through ShortcutsChanged.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcGameHost.Services;

namespace Calvavio.ErcGameHost;

internal partial class RoomManager
{
    internal event Action<LogicConfiguration?>? ShortcutsChanged;

    partial void LoadShortcuts(LogicConfiguration? configuration) => ShortcutsChanged?.Invoke(configuration);

    internal static void ApplyShortcuts(LogicConfiguration? configuration)
    {
        if (configuration == null)
            QuickControlShortcutService.Instance.Clear();
        else
            QuickControlShortcutService.Instance.Load(configuration.QuickControls);
    }
}
