using System.Windows;

namespace Calvavio.BoxUi;

/// <summary>Asks whether the box program may quit; the box stops serving the room when it does.</summary>
public static class QuitConfirmation
{
    public static bool Show(string appName) =>
        MessageBox.Show($"Quit {appName}? The room can no longer use this {appName} until it is started again.",
            appName, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
}
