/*
 * Keeps an input channel's value as text, with null becoming empty, and publishes it only when the
 * text changes.
 */
namespace Calvavio.ErcControl.IoControl;

internal class InText : InputBase
{
	private string _value = string.Empty;

	public InText(string id, DeviceChannel channel) : base(id, channel) { }

	public override object Value => _value;

	public override void SetValue(object obj)
	{
		var value = obj?.ToString() ?? string.Empty;

		if (_value != value)
		{
			_value = value;
			DispatchValue();
		}
	}
}
