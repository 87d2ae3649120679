/*
 * Holds the project type picked in a chooser and notifies bindings when it changes. The value
 * starts at the default of ProjectType.
 */
using Calvavio.ErcBasics.Types;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Calvavio.ErcDesigner.ViewModels;
public class ChooseProjectTypeViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? prop = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));

    private ProjectType _selectedProjectType;
    public ProjectType SelectedProjectType
    {
        get { return _selectedProjectType; }
        set
        {
            // Repeated writes of the same value raise no event.
            if (_selectedProjectType != value)
            {
                _selectedProjectType = value;
                OnPropertyChanged();
            }
        }
    }
}
