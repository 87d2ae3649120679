/*
 * The Designer's start: shows MainWindow (a RadWindow, so no StartupUri).
 */
using System.Windows;

namespace Calvavio.ErcDesigner;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        new MainWindow().Show();
    }
}
