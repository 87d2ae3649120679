/*
 * Lists the room configuration files a user can restore. LoadFiles uses the current room's path
 * from RoomDirector and adds two kinds of entries: save points from the room's history folder,
 * newest first, then the recovery candidates from ProjectStorageService. Entries are appended to
 * Files, which is never cleared here. SelectedItem raises a change notification only when the
 * choice changes.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using Calvavio.ErcBasics;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Services;

namespace Calvavio.ErcDesigner.ViewModels;
public class HistoryViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public System.Collections.ObjectModel.ObservableCollection<HistoryModel> Files { get; private set; } = new();

    private HistoryModel? _selectedItem;

    public HistoryViewModel()
    {}

    public HistoryModel? SelectedItem
    {
        get { return _selectedItem; }
        set
        {
            if (value != _selectedItem)
            {
                _selectedItem = value;
                NotifyPropertyChanged(nameof(SelectedItem));
            }
        }
    }

    public void LoadFiles()
    {
        // With no room open there is no path to search, so the list stays as it is.
        if (RoomDirector.Instance.CurrentRoom is null)
            return;

        var history = Path.Combine(RoomDirector.Instance.CurrentRoom.RoomPath, BasicInfo.HistoryDir);
        LoadFilesFromDirectory(history, "Save Point");

        var storage = new ProjectStorageService();
        // Recovery entries are named by the file's last write time in short general format.
        foreach (var recovery in storage.RecoveryCandidates(RoomDirector.Instance.CurrentRoom.RoomPath))
        {
            Files.Add(new HistoryModel
            {
                Name = $"Recovery point {File.GetLastWriteTime(recovery):g}",
                FilePath = recovery
            });
        }
    }

    private void LoadFilesFromDirectory(string directoryPath, string prefix)
    {
        var directoryInfo = new DirectoryInfo(directoryPath);
        if (!directoryInfo.Exists)
            return;

        // Files are sorted by last write time before filtering, so save points appear newest
        // first.
        var fileCol = directoryInfo.GetFiles().OrderByDescending(f => f.LastWriteTime);

        foreach (var file in fileCol.Where(f => f.Name.StartsWith("RoomConfiguration", StringComparison.OrdinalIgnoreCase)))
        {
            // Only files whose names start with RoomConfiguration, in any letter case, are listed,
            // each labelled with the prefix and its write time.
            var item = new HistoryModel()
            {
                Name = $"{prefix} {file.LastWriteTime}",
                FilePath = file.FullName
            };

            Files.Add(item);
        }
    }
}
