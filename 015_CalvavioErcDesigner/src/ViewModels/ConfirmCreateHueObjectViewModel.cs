/*
 * Holds the state of a confirmation dialog: a fixed question text, an editable object id and a "do
 * for all" flag. ObjectId and DoForAll raise PropertyChanged only when their value really changes.
 * AllYes and AllNo are plain auto-properties without notification, so bindings do not see changes
 * made to them in code.
 */
using System.ComponentModel;

namespace Calvavio.ErcDesigner.ViewModels;

public class ConfirmCreateHueObjectViewModel : INotifyPropertyChanged
{
    private string? _objectId;
    private bool _doForAll;
    private string question;

    public ConfirmCreateHueObjectViewModel(string _question)
    {
        question = _question;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public bool AllYes { get; set; }
    public bool AllNo { get; set; }
    public string Question => question;

    private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public string ObjectId
    {
        get => _objectId;
        set
        {
            if (_objectId != value)
            {
                _objectId = value;
                NotifyPropertyChanged(nameof(ObjectId));
            }
        }
    }

    public bool DoForAll
    {
        get { return _doForAll; }
        set
        {
            if (_doForAll != value)
            {
                _doForAll = value;
                NotifyPropertyChanged(nameof(DoForAll));
            }
        }
    }
}
