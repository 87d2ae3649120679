/*
 * Holds the name and folder for a room dialog that either creates a room or renames one. While
 * RenameFolder is on, each RoomName change rewrites RoomFolder from the name; switching it off
 * restores the original folder. A new room starts with RenameFolder on and no original folder, and
 * a rename starts with it off, keeping the current folder. RoomFolderExists reports whether the
 * chosen folder clashes with an existing room folder.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Calvavio.ErcDesigner.ViewModels;

public class EditRoomViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private readonly bool _isRename;
    private readonly string _orgRoomFolder;

    private string _roomFolder;
    private string _roomName;
    private bool _renameFolder;

    public bool IsEditMode => _isRename;

    public EditRoomViewModel(string roomFolder, string roomName, bool isRename)
    {
        _isRename = isRename;

        _roomName = roomName;
        _roomFolder = roomFolder;

        if (_isRename)
        {
            _renameFolder = false;
            _orgRoomFolder = roomFolder;
        }
        else
        {
            _renameFolder = true;
            _orgRoomFolder = string.Empty;
        }
    }

    public string RoomName
    {
        get => _roomName;
        set
        {
            if (_roomName != value)
            {
                _roomName = value;
                NotifyPropertyChanged();

                UpdateRoomName();
            }
        }
    }

    public string RoomFolder
    {
        get => _roomFolder;
        set
        {
            if (_roomFolder != value)
            {
                _roomFolder = value;
                NotifyPropertyChanged();
            }
        }
    }

    public bool RenameFolder
    {
        get => _renameFolder;
        set
        {
            if (_renameFolder != value)
            {
                _renameFolder = value;
                NotifyPropertyChanged();

                UpdateRoomName();
            }
        }
    }

    private void UpdateRoomName()
    {
        if (_renameFolder)
        {
            // Each character invalid in a file name becomes '_', so "Room/1" gives "Room_1";
            // assigning through RoomFolder raises its change notification.
            var validName = new string([.. _roomName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)]);
            RoomFolder = validName;
        }
        else
        {
            // For a new room the original folder is empty, so turning RenameFolder off clears
            // RoomFolder.
            RoomFolder = _orgRoomFolder;
        }
    }

    public bool RoomFolderExists()
    {
        var roomFolders = RoomDirector.Instance.GetRoomFolders();

        // Keeping the original folder during a rename, in any letter case, is not a clash.
        if (_isRename && _roomFolder.Equals(_orgRoomFolder, System.StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // Compares only the last path segment of each room folder, ignoring case.
        return roomFolders.Any(folder => Path.GetFileName(folder).Equals(_roomFolder, System.StringComparison.OrdinalIgnoreCase));

    }
}
