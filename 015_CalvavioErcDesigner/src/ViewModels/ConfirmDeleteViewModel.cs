/*
 * Guards a delete by making the user type the room name. Each change to ConfirmText recomputes
 * DeleteEnabled. The room name comes from the constructor argument or, if that is null, from the
 * current room at construction time, and it stays fixed afterwards.
 */
using System.ComponentModel;

namespace Calvavio.ErcDesigner.ViewModels;

public class ConfirmDeleteViewModel : INotifyPropertyChanged
{
    private string? _confirmText;
    private bool _deleteEnabled;
    private readonly string? _roomName;

    public ConfirmDeleteViewModel(string? roomName = null)
    {
        // With no argument and no current room, the name stays null, so DeleteEnabled can never
        // become true.
        _roomName = roomName ?? RoomDirector.Instance.CurrentRoom?.RoomName;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public string RoomName
        => _roomName!;

    public string ConfirmText
    {
        get { return _confirmText; }
        set
        {
            if (_confirmText != value)
            {
                _confirmText = value;
                NotifyPropertyChanged(nameof(ConfirmText));
                // True only if the room name is not empty and the text matches it, ignoring case.
                // For room "Kitchen", typing "kitchen" enables deletion, while "Kitche" disables
                // it again.
                DeleteEnabled = !string.IsNullOrEmpty(RoomName) &&
                                string.Equals(_confirmText, RoomName, System.StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    public bool DeleteEnabled
    {
        get => _deleteEnabled;
        set
        {
            if (_deleteEnabled != value)
            {
                _deleteEnabled = value;
                NotifyPropertyChanged(nameof(DeleteEnabled));
            }
        }
    }
}
