/*
 * Holds two bindable values and raises PropertyChanged only when one actually changes.
 */
using Calvavio.ErcBasicsUi.Types;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Calvavio.ErcDesigner.ViewModels;

public class LogFileViewModel : INotifyPropertyChanged
{
	private string? _ticketNumber;
	private LogPeriod _selectedPeriod;

	public event PropertyChangedEventHandler? PropertyChanged;
	/// <summary>
	/// CallerMemberName supplies the calling setter's property name, so each bare call reports its
	/// own property.
	/// </summary>
	private void OnPropertyChanged([CallerMemberName] string propertyName = "") => PropertyChanged?.Invoke(this, new(propertyName));

	/// <summary>
	/// Assigning an equal value raises no event.
	/// </summary>
	public string? TicketNumber { get => _ticketNumber; set { if (_ticketNumber != value) { _ticketNumber = value; OnPropertyChanged(); } } }
	public LogPeriod SelectedPeriod { get => _selectedPeriod; set { if (_selectedPeriod != value) { _selectedPeriod = value; OnPropertyChanged(); } } }
}
