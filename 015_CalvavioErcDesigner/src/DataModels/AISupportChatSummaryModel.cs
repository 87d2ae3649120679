/*
 * Holds the title, file path and timestamps of one saved support chat, and raises change
 * notifications so bound lists refresh. DisplayName is computed from Title and CreatedAt, so the
 * setters of those two also announce DisplayName.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Calvavio.ErcDesigner.DataModels;

public class AISupportChatSummaryModel : INotifyPropertyChanged
{
    private string _title;
    private string _filePath;
    private DateTime _createdAt;
    private DateTime _updatedAt;

    public string Title
    {
        get => _title;
        set
        {
            if (_title != value)
            {
                _title = value;
                NotifyPropertyChanged(nameof(Title));
                // DisplayName has no backing field, so it must be announced here or bound views
                // keep showing the old text.
                NotifyPropertyChanged(nameof(DisplayName));
            }
        }
    }

    public string FilePath
    {
        get => _filePath;
        set
        {
            if (_filePath != value)
            {
                _filePath = value;
                NotifyPropertyChanged(nameof(FilePath));
            }
        }
    }

    public DateTime CreatedAt
    {
        get => _createdAt;
        set
        {
            if (_createdAt != value)
            {
                _createdAt = value;
                NotifyPropertyChanged(nameof(CreatedAt));
                NotifyPropertyChanged(nameof(DisplayName));
            }
        }
    }

    public DateTime UpdatedAt
    {
        get => _updatedAt;
        set
        {
            if (_updatedAt != value)
            {
                _updatedAt = value;
                NotifyPropertyChanged(nameof(UpdatedAt));
            }
        }
    }

    /// <summary>
    /// Renders as the title, a dash and the creation time in year-month-day hour:minute form. A
    /// null Title leaves only the dash and the time. UpdatedAt plays no part here.
    /// </summary>
    public string DisplayName => $"{Title} - {CreatedAt:yyyy-MM-dd HH:mm}";

    public event PropertyChangedEventHandler? PropertyChanged;

    private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
