/*
 * Holds the state of a license activation form: the server name, the key being entered and whether
 * that key is valid. Both editable properties raise PropertyChanged only when their value actually
 * changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Calvavio.ErcDesigner.CoreConnection;

namespace Calvavio.ErcDesigner.ViewModels;

public class LicenseViewModel : INotifyPropertyChanged
{
    private bool _isValidKey;
    private string? _activationKey;

    public string? ServerName { get; private set; }
    
    public LicenseViewModel()
    {
        // The server name is read once at construction and is null when no server is selected;
        // later changes to the selection are not picked up.
        ServerName = LicenseClientContext.Instance.ConnectionModel.SelectedServer?.ComputerName;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public string? ActivationKey
    {
        get => _activationKey;
        set
        {
            // A plain string comparison, so a value equal to the current key raises no
            // notification.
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
