/*
 * One RFID tag of the project's tag library: the tag's serial (Token) and the name the room
 * designer gives it. Stored as LogicConfiguration.RfidTokens (Name = serial, Value = name).
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Calvavio.ErcDesigner.DataModels;

public class TokenModel : INotifyPropertyChanged
{
    private string _token;
    private string _name;

    public TokenModel(string token)
    {
        _token = token;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public string Token
    {
        get => _token;
        set { if (_token != value) { _token = value; NotifyPropertyChanged(); } }
    }

    public string Name
    {
        get => _name;
        set { if (_name != value) { _name = value; NotifyPropertyChanged(); } }
    }

    private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
