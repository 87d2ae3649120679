/*
 * Wraps a hint as one row of a selection list, with its puzzle name, icon and selection flag. The
 * puzzle column and separator collapse when there is no puzzle name. Only IsSelected changes after
 * construction, so it is the only property that raises PropertyChanged.
 */
using System.ComponentModel;
using System.Windows;

namespace Calvavio.ErcGameHost.Models;

public class HintSelectionItemModel : INotifyPropertyChanged
{
    public HintSelectionItemModel(HintModel hint, string puzzleName, string iconSource)
    {
        this.Hint = hint;
        this.PuzzleName = puzzleName;
        this.IconSource = iconSource;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public HintModel Hint { get; }

    public string PuzzleName { get; }

    public string IconSource { get; }

    /// <summary>
    /// A null or empty puzzle name shrinks the column to width 0; any other name gets a fixed 220.
    /// </summary>
    public GridLength PuzzleColumnWidth => string.IsNullOrEmpty(PuzzleName)
        ? new GridLength(0)
        : new GridLength(220);

    public Visibility PuzzleSeparatorVisibility => string.IsNullOrEmpty(PuzzleName)
        ? Visibility.Collapsed
        : Visibility.Visible;

    private bool _isSelected;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected != value)
            {
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }
    }
}
