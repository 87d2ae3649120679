/*
 * Models a sensor that maps a raw reading to a percentage and then to a band index stored in
 * Value. Setting RawValue calls CalculateRelValue, which sets RelValue. A changed RelValue calls
 * CalculateValue with the current Value as the previous band, so hysteresis applies. Thresholds
 * split the 0–100 range into bands. CalculateAreas builds one display area per band and recomputes
 * Value without hysteresis.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcDesigner.DataModels;

public class SensorModel : ObjectModel
{
    private readonly ObservableCollection<ThresholdModel> _thresholds = [];
    private readonly ObservableCollection<ThresholdAreaModel> _areas = [];
    private double _hysteresis;
    private int _minValue;
    private int _maxValue;
    private int _rawValue;
    private double _relValue;
    /// <summary>
    /// The threshold last chosen through SelectThreshold.
    /// </summary>
    private ThresholdModel? _currentThreshold;

    public override ResourceType ResourceType => ResourceType.Sensor;

    public ObservableCollection<ThresholdModel> Thresholds => _thresholds;

    public ObservableCollection<ThresholdAreaModel> Areas => _areas;

    public int MinValue {
        get => _minValue;
        set {
            if (value != _minValue) {
                _minValue = value;
                NotifyPropertyChanged();
            }
        }
    }

    public int MaxValue {
        get => _maxValue;
        set {
            if (value != _maxValue) {
                _maxValue = value;
                NotifyPropertyChanged();
            }
        }
    }

    public double Hysteresis {
        get => _hysteresis;
        set {
            if (value != _hysteresis) {
                _hysteresis = value;
                NotifyPropertyChanged();
            }
        }
    }

    public int RawValue {
        get => _rawValue;
        set {
            if (value != _rawValue) {
                _rawValue = value;
                NotifyPropertyChanged();
            }
            // Recalculated even when RawValue is unchanged, because MinValue or MaxValue may have
            // changed.
            CalculateRelValue();
        }
    }

    public double RelValue {
        get => _relValue;
        set {
            if (value != _relValue) {
                _relValue = value;
                NotifyPropertyChanged();
                // The current Value is the previous band, so thresholds are shifted by hysteresis
                // around it.
                CalculateValue(Value != null ? (int)Value : null);
            }
        }
    }

    public ThresholdModel? CurrentThreshold {
        get => _currentThreshold;
        set {
            if (!ReferenceEquals(value, _currentThreshold)) {
                _currentThreshold = value;
                NotifyPropertyChanged();
            }
        }
    }

    // ET-528: Single-select for thresholds
    public void SelectThreshold(ThresholdModel clickedThreshold) {
        // Selection is by reference; CurrentThreshold is set even if the clicked threshold is not
        // in the list.
        foreach (var threshold in Thresholds)
            threshold.Selected = ReferenceEquals(threshold, clickedThreshold);
        CurrentThreshold = clickedThreshold;
    }

    /// <summary>
    /// Builds Count+1 areas, each with the midpoint between its bounds as height. Example:
    /// thresholds 30 and 70 give areas 0:15, 1:50 and 2:85.
    /// </summary>
    public void CalculateAreas() {
        Areas.Clear();
        var orderedThresholds = Thresholds.OrderBy(t => t.Threshold).ToList();
        var startAt = 0.0d;

        // For each area add the middle value as height
        for (int i = 0; i <= orderedThresholds.Count; i++) {
            double curThreshold = i < orderedThresholds.Count ? orderedThresholds[i].Threshold : 100.0d;
            var height = (startAt + curThreshold) / 2;
            Areas.Add(new ThresholdAreaModel { Number = i, RelativeHeight = height });
            startAt = curThreshold;
        }
        CalculateValue(null);
    }

    private void CalculateRelValue() {
        // Negative minimums are raised to 0, which can raise a MinValue notification.
        MinValue = Math.Max(MinValue, 0);

        if (RawValue <= MinValue) {
            RelValue = 0;
            return;
        }

        // These checks run before the division, so it only happens when MinValue < RawValue <
        // MaxValue and the divisor is positive.
        if (RawValue >= MaxValue) {
            RelValue = 100;
            return;
        }

        // Example: Min 0, Max 200, Raw 50 gives 25.
        RelValue = (double)(RawValue - MinValue) / (MaxValue - MinValue) * 100;
    }

    public void CalculateValue(int? previousResultValue = null) {
        Value = CalculateValue(RelValue, previousResultValue, Thresholds.Select(th => th.Threshold).ToList(), Hysteresis);
    }

    /// <summary>
    /// Sorts the caller's list in place. Thresholds below the previous band move down by half the
    /// hysteresis and the rest move up, so leaving the current band takes a larger swing. Example:
    /// thresholds [30,70], hysteresis 10, previous 1 gives 25 and 75, so input 27 returns 1; with
    /// no previous band it returns 0.
    /// </summary>
    public static int CalculateValue(double input, int? previousResult, List<double> thresholds, double hysteresis) {
        thresholds.Sort();
        var adjustedThresholds = new List<double>();

        var halfHysteresis = hysteresis / 2;

        //Adjust thresholds
        for (var i = 0; i < thresholds.Count; i++) {
            var thr = thresholds[i];
            double adjusted;
            if (previousResult == null) {
                adjusted = thr;
            } else if (i < previousResult) {
                adjusted = thr - halfHysteresis;
            } else {
                adjusted = thr + halfHysteresis;
            }
            // ET-545: Fix a threshold lower than 1 or higher than 99
            adjusted = Math.Max(1, Math.Min(99, adjusted));
            adjustedThresholds.Add(adjusted);
        }

        adjustedThresholds.Sort();
        // Returns the first band whose adjusted threshold is above the input; an input equal to a
        // threshold falls into the higher band, and an input above all thresholds returns Count.
        for (var i = 0; i < adjustedThresholds.Count; i++) {
            if (input < adjustedThresholds[i])
                return i;
        }
        return adjustedThresholds.Count;
    }
}
