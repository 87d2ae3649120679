/*
 * Analog sensor input that turns a raw integer reading into a discrete level. The raw value is
 * normalized over the configured minimum and maximum and compared with sorted thresholds. Those
 * thresholds are shifted by half the hysteresis around the previous level, so a reading near a
 * boundary does not flicker between levels. Each change of the raw value or of the setup
 * recalculates the level and publishes the raw value and level together.
 */
using Calvavio.ErcBasics;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcControl.Services;

namespace Calvavio.ErcControl.IoControl
{
    internal class InSensor : InputBase
    {
        private readonly GameInfoService _gameInfoService;

        private int _rawValue;
        /// <summary>
        /// Null until the first calculation, which therefore uses the thresholds without
        /// hysteresis.
        /// </summary>
        private int? _lastResultValue;
        private double _hysteresis;
        private int _minValue;
        private int _maxValue;
        private double[] _thresholds = [];

        /// <summary> Determines if the boolean value is inverted by this input channel. </summary>
        public bool Invert { get; set; } 

        public InSensor(string id, DeviceChannel channel, GameInfoService gameInfoService)
            : base(id, channel)
        {
            _gameInfoService = gameInfoService;
        }

        #region ChannelBase overrides

        public override object Value => new Interpreted()
                                        {
                                            RawValue = _gameInfoService.GameIsActive ? 0 : _rawValue,
                                            Value = _lastResultValue.GetValueOrDefault()
                                        };

        #endregion

        #region InputBase overrides

        public override void SetValue(object obj)
        {
            var newRaw = (int)obj;
            var doUpdate = _rawValue != newRaw;
            _rawValue = newRaw;

            if (doUpdate)
            {
                DetermineInterpretedValue();
                DispatchValue();
            }
        }

        #endregion

        #region public methods

        public void SetSensorSetup(double[] thresholds, double hysteresis, int minValue, int maxValue)
        {
            _thresholds = thresholds;
            _hysteresis = hysteresis;
            _minValue = minValue;
            _maxValue = maxValue;
            // The previous level is kept, so hysteresis still applies to the first result under
            // the new setup.
            DetermineInterpretedValue();
            DispatchValue();
        }

        internal void ClearSensorSetup()
        {
            // With no thresholds every result is level 0, whatever the normalized value.
            _thresholds = [];
            _hysteresis = 0;
            _minValue = 0;
            _maxValue = 0;
            DetermineInterpretedValue();
            DispatchValue();
        }

        #endregion

        #region private methods

        public void DetermineInterpretedValue()
        {
            // A raw value at the minimum gives 0 and one at the maximum gives 1. Readings outside
            // the range go beyond 0 to 1, and because thresholds are clamped to that range, such
            // readings land at level 0 or at the top level.
            double normalizedValue = ((double)_rawValue - _minValue) / (_maxValue - _minValue);
            // The spread copies the thresholds, so the sort inside CalculateValue leaves the
            // configured array untouched.
            _lastResultValue = CalculateValue(
                normalizedValue,
                _lastResultValue,
                [.. _thresholds],
                _hysteresis);
        }

        /// <summary>
        /// Berechnet den Diskretisierungswert einer normierten Eingabe unter Berücksichtigung von Hysterese.
        /// </summary>
        /// <param name="input">Normierter Eingabewert (0–1)</param>
        /// <param name="previousResult">Letztes Ergebnis (für Hysterese)</param>
        /// <param name="thresholds">Schwellwerte zwischen 0 und 1</param>
        /// <param name="hysteresis">Hysterese-Breite in normierten Einheiten</param>
        /// <returns>Der diskretisierte Wert (0 = unter erster Schwelle)</returns>
        private static int CalculateValue(double input, int? previousResult, List<double> thresholds, double hysteresis)
        {
            thresholds.Sort();
            var adjustedThresholds = new List<double>();
            var halfHyst = hysteresis / 2;

            for (int i = 0; i < thresholds.Count; i++)
            {
                double baseThreshold = thresholds[i];
                double thresholdValue;
                // Thresholds below the previous level move down and the rest move up, so leaving
                // the current level takes an extra half hysteresis in either direction. With
                // thresholds 0.3 and 0.6, hysteresis 0.1 and previous level 1, they become 0.25
                // and 0.65. Input 0.28 then stays at level 1, and only 0.65 or more reaches level
                // 2.
                if (previousResult == null)
                {
                    thresholdValue = baseThreshold;
                }
                else if (i < previousResult)
                {
                    thresholdValue = baseThreshold - halfHyst;
                }
                else
                {
                    thresholdValue = baseThreshold + halfHyst;
                }

                thresholdValue = Math.Max(0.0, Math.Min(1.0, thresholdValue));
                adjustedThresholds.Add(thresholdValue);
            }

            // Sorting again keeps the scan correct if shifting made two close thresholds swap
            // order.
            adjustedThresholds.Sort();

            for (int i = 0; i < adjustedThresholds.Count; i++)
            {
                if (input < adjustedThresholds[i])
                {
                    return i;
                }
            }

            // Falls input ≥ alle Schwellen → höchste Ausgabe
            return adjustedThresholds.Count;
        }

        #endregion
    }
}
