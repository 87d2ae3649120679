namespace Calvavio.ErcControl.IoControl;

internal class InDiscrete : InputBase
{
	private int _value;

	public InDiscrete(string id, DeviceChannel channel) : base(id, channel) { }

	public bool Invert { get; set; }

	/// <summary>
	/// Gets the value of a discrete input channel.
	///
	/// 1 = active/on/high
	/// 0 = inactive/off/low
	/// </summary>
	public override object Value => _value;

	public override void SetValue(object obj)
	{
		var newValue = (int)obj;
		if (Invert)
		{
			newValue = (newValue == 0 ? 1 : 0);
		}

		if (_value != newValue)
		{
			_value = newValue;
			DispatchValue();
		}
	}
}
