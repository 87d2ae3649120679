/*
 * Holds the two choices for a log request, a text value and a log period. Each raises
 * PropertyChanged only when an assignment changes the stored value, so bound controls update
 * without redundant notifications.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Calvavio.ErcBasicsUi.Types;

namespace Calvavio.ErcDesigner.ViewModels;

public class LogFileViewModel : INotifyPropertyChanged
{
    private string _ticketNumber;
    private LogPeriod _selectedPeriod;

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name when none is passed; both setters pass
    /// it explicitly anyway.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public string TicketNumber
    {
        get => _ticketNumber;
        set
        {
            if (_ticketNumber != value)
            {
                _ticketNumber = value;
                OnPropertyChanged(nameof(TicketNumber));
            }
        }
    }

    public LogPeriod SelectedPeriod
    {
        get => _selectedPeriod;
        set
        {
            if (_selectedPeriod != value)
            {
                _selectedPeriod = value;
                OnPropertyChanged(nameof(SelectedPeriod));
            }
        }
    }
}
