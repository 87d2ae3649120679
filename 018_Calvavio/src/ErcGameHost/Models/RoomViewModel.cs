/*
 * The room as the operator window shows it (MainWindow's data context): the configured hints and
 * task tiles, the status of monitored objects, lights and devices, and the window's own state
 * (menu, fullscreen, bottom panels).
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Calvavio.ErcGameHost.Models;

public class RoomViewModel : INotifyPropertyChanged
{
    private bool _isFullscreen;
    private bool _prepperQrCodeVisible;
    private bool _autoStartRequested;
    private bool _menuVisible;
    private bool _hintListPanelVisible;
    private string _roomName = "";
    private bool _coreConnected;
    private bool _configurationRunning;

    public event PropertyChangedEventHandler? PropertyChanged;

    public HintPanelViewModel HintPanelViewModel { get; } = new();

    public GameInfoModel GameInfo { get; } = new();

    public ObservableCollection<HintModel> AllHints { get; } = [];

    public ObservableCollection<TaskModel> InteractiveTaskList { get; } = [];

    public ObservableCollection<StatusModel> StatusList { get; } = [];

    public ObservableCollection<StatusModel> LightStatusList { get; } = [];

    public ObservableCollection<DeviceModel> DeviceList { get; } = [];

    public bool IsFullscreen { get => _isFullscreen; set => Set(ref _isFullscreen, value); }

    public bool PrepperQrCodeVisible { get => _prepperQrCodeVisible; set => Set(ref _prepperQrCodeVisible, value); }

    /// <summary>
    /// Set while the Game Host waits to start the core's configuration by itself (preference
    /// AutoStart); the menu's cancel button clears it.
    /// </summary>
    public bool AutoStartRequested { get => _autoStartRequested; set => Set(ref _autoStartRequested, value); }

    public bool MenuVisible { get => _menuVisible; set => Set(ref _menuVisible, value); }

    public bool HintListPanelVisible { get => _hintListPanelVisible; set => Set(ref _hintListPanelVisible, value); }

    public string RoomName { get => _roomName; set => Set(ref _roomName, value ?? ""); }

    public bool CoreConnected { get => _coreConnected; set => Set(ref _coreConnected, value); }

    public bool ConfigurationRunning { get => _configurationRunning; set => Set(ref _configurationRunning, value); }

    public void ShowHintListPanel() => HintListPanelVisible = true;

    public void CloseHintListPanel() => HintListPanelVisible = false;

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
