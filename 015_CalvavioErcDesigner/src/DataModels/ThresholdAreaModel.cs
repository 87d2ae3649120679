/*
 * Display item for one band between sensor thresholds: Number is the band index and RelativeHeight
 * the band's midpoint percentage.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Calvavio.ErcDesigner.DataModels;

public class ThresholdAreaModel : INotifyPropertyChanged
{
    private int _number;
    private double _relativeHeight;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The setters pass nameof explicitly, so the CallerMemberName default is not relied on.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public int Number {
        get => _number;
        set {
            if (_number != value) {
                _number = value;
                OnPropertyChanged(nameof(Number));
            }
        }
    }

    /// <summary>
    /// Example: the band between thresholds 30 and 70 gets height 50.
    /// </summary>
    public double RelativeHeight {
        get => _relativeHeight;
        set {
            if (_relativeHeight != value) {
                _relativeHeight = value;
                OnPropertyChanged(nameof(RelativeHeight));
            }
        }
    }
}
