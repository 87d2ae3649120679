/*
 * Holds an activation key and its validity flag for binding, raising PropertyChanged only when a
 * value actually changes. ServerName is read once, at construction, from the selected server of
 * the shared license client context, and does not follow later changes to that selection.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Calvavio.ErcDesigner.ViewModels;

public class LicenseViewModel : INotifyPropertyChanged
{
    private bool _isValidKey;
    private string? _activationKey;

    public string? ServerName { get; private set; }

    public LicenseViewModel()
    {
        // This is null when no server is selected.
        ServerName = CoreConnection.LicenseClientContext.Instance.ConnectionModel.SelectedServer?.ComputerName;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = "")
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    public string? ActivationKey
    {
        get => _activationKey;
        set
        {
            if (_activationKey != value)
            {
                _activationKey = value;
                OnPropertyChanged();
            }
        }
    }

    public bool IsValidKey
    {
        get => _isValidKey;
        set
        {
            if (_isValidKey != value)
            {
                _isValidKey = value;
                OnPropertyChanged();
            }
        }
    }
}
