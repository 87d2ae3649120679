/*
 * One sensor threshold as a percentage clamped to 1–99, plus a Selected flag used for single
 * selection.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Calvavio.ErcDesigner.DataModels;

public class ThresholdModel : INotifyPropertyChanged
{
    private double _threshold;
    private bool _selected;

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public double Threshold {
        get => _threshold;
        set {
            // The change check comes before clamping, so setting 150 while 99 is stored clamps
            // back to 99 but still raises a notification. The 1–99 range matches the clamp in
            // SensorModel.CalculateValue.
            if (_threshold != value) {
                _threshold = value;
                if (_threshold < 1) {
                    _threshold = 1;
                }
                if (_threshold > 99) {
                    _threshold = 99;
                }
                OnPropertyChanged(nameof(Threshold));
            }
        }
    }

    public bool Selected {
        get => _selected;
        set {
            if (_selected != value) {
                _selected = value;
                OnPropertyChanged(nameof(Selected));
            }
        }
    }
}
