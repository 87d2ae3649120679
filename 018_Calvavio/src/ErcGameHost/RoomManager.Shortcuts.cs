/*
 * RoomManager's keyboard shortcuts: the quick controls of the loaded configuration, cleared (and
 * held microphones released) when no configuration runs.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcGameHost.Services;

namespace Calvavio.ErcGameHost;

internal partial class RoomManager
{
    partial void LoadShortcuts(LogicConfiguration? configuration)
    {
        if (configuration == null)
            QuickControlShortcutService.Instance.Clear();
        else
            QuickControlShortcutService.Instance.Load(configuration.QuickControls);
    }
}
