/*
 * Holds the state of a progress display: whether it is active, a numeric value, a title and a
 * subject. Each setter notifies bindings only when the value actually changes.
 */
using System.ComponentModel;

namespace Calvavio.ErcDesigner.DataModels;

public class ProgressModel : INotifyPropertyChanged
{
    // Backing values
    private bool _active = false;
    private double _value;
    private string _title;
    private string _subject;

    // Notify
    public event PropertyChangedEventHandler PropertyChanged;

    private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    // Properties
    public bool Active
    {
        get => _active;
        set
        {
            if (value != _active)
            {
                _active = value;
                NotifyPropertyChanged(nameof(Active));
            }
        }
    }

    public double Value
    {
        get => _value;
        set
        {
            // Because NaN never equals itself, assigning NaN notifies on every assignment.
            if (value != _value)
            {
                _value = value;
                NotifyPropertyChanged(nameof(Value));
            }
        }
    }

    public string Title {
        get => _title;
        set {
            if (value != _title)
            {
                _title = value;
                NotifyPropertyChanged(nameof(Title));
            }
        }
    }
    
    public string Subject
    {
        get => _subject;
        set
        {
            if (value != _subject)
            {
                _subject = value;
                NotifyPropertyChanged(nameof(Subject));
            }
        }
    }
}
