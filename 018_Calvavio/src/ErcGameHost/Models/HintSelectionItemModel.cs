/*
 * Wraps one hint for the selection dialog with its puzzle name, icon and a selected flag. The
 * puzzle column is hidden when no puzzle name is given.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Calvavio.ErcGameHost.Models
{
    /// <summary>
    /// UI model used by the hint selection dialog.
    /// </summary>
    public class HintSelectionItemModel : INotifyPropertyChanged
    {
        private bool _isSelected;

        public HintSelectionItemModel(HintModel hint, string puzzleName, string iconSource)
        {
            Hint = hint;
            PuzzleName = puzzleName;
            IconSource = iconSource;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public HintModel Hint { get; }

        public string PuzzleName { get; }

        public string IconSource { get; }

        /// <summary>
        /// Width and visibility depend only on the read-only PuzzleName, so they never raise
        /// notifications. An empty or null name collapses the column to 0, otherwise it is 220
        /// units wide.
        /// </summary>
        public GridLength PuzzleColumnWidth => string.IsNullOrEmpty(PuzzleName) ? new GridLength(0) : new GridLength(220.0);

        public Visibility PuzzleSeparatorVisibility => string.IsNullOrEmpty(PuzzleName) ? Visibility.Collapsed : Visibility.Visible;

        public bool IsSelected
        {
            get => _isSelected;
            // Notifies only on a real change, so a two-way binding to the checkbox does not loop.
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
}
