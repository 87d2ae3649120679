/*
 * Holds one name and value string pair for binding. Each setter raises a change notification only
 * when the new string differs from the stored one, using ordinal comparison.
 */
using System.ComponentModel;

namespace Calvavio.ErcDesigner.DataModels;

internal class ParameterModel : INotifyPropertyChanged
{
    // Backing values
    private string _name;
    private string _value;

    // Notify
    public event PropertyChangedEventHandler PropertyChanged;

    private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    // Properties
    public string Name
    {
        get => _name;
        set
        {
            if (value != _name)
            {
                _name = value;
                NotifyPropertyChanged(nameof(Name));
            }
        }
    }
    
    public string Value
    {
        get => _value;
        set
        {
            if (value != _value)
            {
                _value = value;
                NotifyPropertyChanged(nameof(Value));
            }
        }
    }
}
