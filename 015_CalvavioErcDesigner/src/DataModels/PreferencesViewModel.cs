/*
 * The Designer's preferences as bindable properties. PreferencesService copies the persisted ones to
 * and from the JSON file; ShowUnassignedChannelsOnly and ShowUnassignedObjectsOnly live only for
 * the session. ChangePathAsync lets the user pick a new data folder and hands it to RoomDirector.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using Calvavio.ErcBasicsUi.Helpers;
using Calvavio.ErcBasicsUi.Models;
using Calvavio.ErcDesigner.EditorDialogs;
using Calvavio.ErcDesigner.Types;
using Microsoft.Win32;

namespace Calvavio.ErcDesigner.DataModels;

public class PreferencesViewModel : INotifyPropertyChanged
{
    private ThemeType _theme;
    private bool _startMaximized;
    private bool _groupDeviceTypes;
    private bool _showNewVersionNotifications = true;
    private string _dataPath;
    private int _daysToKeepHistory = 30;
    private bool _enableCustomDmxProfiles;
    private bool _enableModbus;
    private bool _enableMqttConnector;
    private bool _enableMqttProjects;
    private bool _showUnassignedChannelsOnly;
    private bool _showUnassignedObjectsOnly;

    public event PropertyChangedEventHandler PropertyChanged;

    public ThemeType Theme { get => _theme; set => Set(ref _theme, value); }
    public bool StartMaximized { get => _startMaximized; set => Set(ref _startMaximized, value); }
    public bool GroupDeviceTypes { get => _groupDeviceTypes; set => Set(ref _groupDeviceTypes, value); }
    public bool ShowNewVersionNotifications { get => _showNewVersionNotifications; set => Set(ref _showNewVersionNotifications, value); }
    public string DataPath { get => _dataPath; set => Set(ref _dataPath, value); }
    public int DaysToKeepHistory { get => _daysToKeepHistory; set => Set(ref _daysToKeepHistory, value); }
    public bool EnableCustomDmxProfiles { get => _enableCustomDmxProfiles; set => Set(ref _enableCustomDmxProfiles, value); }
    public bool EnableModbus { get => _enableModbus; set => Set(ref _enableModbus, value); }
    public bool EnableMqttConnector { get => _enableMqttConnector; set => Set(ref _enableMqttConnector, value); }
    public bool EnableMqttProjects { get => _enableMqttProjects; set => Set(ref _enableMqttProjects, value); }
    public bool ShowUnassignedChannelsOnly { get => _showUnassignedChannelsOnly; set => Set(ref _showUnassignedChannelsOnly, value); }
    public bool ShowUnassignedObjectsOnly { get => _showUnassignedObjectsOnly; set => Set(ref _showUnassignedObjectsOnly, value); }

    public VersionModel VersionModel => VersionChecker.Instance.VersionModel;

    /// <summary>
    /// Asks for the new folder, then whether the projects are copied there or the folder is only
    /// used from now on. Cancelling either step leaves the data path as it is.
    /// </summary>
    public async Task ChangePathAsync()
    {
        var folderDialog = new OpenFolderDialog { Title = "Choose the data folder", InitialDirectory = DataPath };
        if (folderDialog.ShowDialog(Application.Current?.MainWindow) != true) return;
        var choice = new ProjectDataLocationDialog { Owner = Application.Current?.MainWindow };
        choice.ShowDialog();
        if (choice.CopyProjects is not bool copy) return;
        await RoomDirector.Instance.ChangeDataLocationAsync(folderDialog.FolderName, copy);
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
    {
        if (Equals(field, value)) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
