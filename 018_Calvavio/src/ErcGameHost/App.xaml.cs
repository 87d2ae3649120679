/*
 * The Game Host's start: the version check reads its settings, unhandled exceptions are logged,
 * and App.xaml opens MainWindow, which becomes Application.MainWindow.
 */
using System.Windows;
using Microsoft.Extensions.Configuration;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcBasicsUi.Helpers;
using Serilog;

namespace Calvavio.ErcGameHost;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        DispatcherUnhandledException += (_, args) => Log.Error(args.Exception, "Unhandled exception in the Game Host.");
        AppDomain.CurrentDomain.UnhandledException += (_, args) => Log.Fatal(args.ExceptionObject as Exception, "Unhandled exception in the Game Host.");
        VersionChecker.Instance.Init(RoomManager.Settings, ApplicationType.GameHost);
        base.OnStartup(e);
    }
}
