using Calvavio.ErcBasics;
using Calvavio.ErcControl.Services;

namespace Calvavio.ErcControl.IoControl;

internal class InSensor : InputBase
{
	private readonly GameInfoService _gameInfoService;
	private int _rawValue;

	private int? _lastResultValue;

	private double _hysteresis;
	private int _minValue;
	private int _maxValue;
	private double[] _thresholds = [];

	public InSensor(string id, DeviceChannel channel, GameInfoService gameInfoService) : base(id, channel)
	{
		_gameInfoService = gameInfoService;
	}

	public bool Invert { get; set; }

	/// <summary>
	/// The value of a sensor channel.
	/// RawValue = channel value
	/// Value = interpreted value
	/// </summary>
	public override object Value => new Interpreted
	{
		RawValue = _gameInfoService.GameIsActive ? 0 : _rawValue,
		Value = _lastResultValue ?? 0
	};

	public override void SetValue(object obj)
	{
		var rawValue = (int)obj;

		if (_rawValue != rawValue)
		{
			_rawValue = rawValue;
			DetermineInterpretedValue();
			DispatchValue();
		}
	}

	public void SetSensorSetup(double[] thresholds, double hysteresis, int minValue, int maxValue)
	{
		_thresholds = thresholds;
		_hysteresis = hysteresis;
		_minValue = minValue;
		_maxValue = maxValue;

		DetermineInterpretedValue();
		DispatchValue();
	}

	internal void ClearSensorSetup()
	{
		_thresholds = [];
		_hysteresis = 0;
		_minValue = 0;
		_maxValue = 0;

		DetermineInterpretedValue();
		DispatchValue();
	}

	public void DetermineInterpretedValue()
	{
		var normalizedValue = (double)(_rawValue - _minValue) / (_maxValue - _minValue);
		_lastResultValue = CalculateValue(normalizedValue, _lastResultValue, _thresholds.ToList(), _hysteresis);
	}

	private static int CalculateValue(
		double input, int? previousResult, List<double> thresholds, double hysteresis)
	{
		thresholds.Sort();

		List<double> adjustedThresholds = [];

		var hyst = hysteresis / 2;
		for (var i = 0; i < thresholds.Count; i++)
		{
			double th = thresholds[i];
			double threshold;

			if (previousResult == null)
			{
				// If there is no previous result (i.e., on the first calculation),
				// use the raw thresholds without hysteresis adjustments
				threshold = th;
			}
			else
			{
				// Apply hysteresis based on the previous result
				if ((int)previousResult.Value > i)
				{
					threshold = th - hyst;
				}
				else
				{
					threshold = th + hyst;
				}
			}
			// Ensure the adjusted threshold stays within 0 to 1
			threshold = Math.Max(0, Math.Min(1, threshold));

			adjustedThresholds.Add(threshold);
		}

		adjustedThresholds.Sort();

		// Determine the interpreted value
		for (var i = 0; i < adjustedThresholds.Count; i++)
		{
			if (input < adjustedThresholds[i])
			{
				return i;
			}
		}

		return adjustedThresholds.Count;
	}
}
