namespace Calvavio.ErcControl.IoControl;

internal class InRfid : InputBase
{
	/// <summary>
	/// The default dash value as a constant.
	/// </summary>
	private const string cDefaultValue = "-";

	private string _value = cDefaultValue;

	public InRfid(string id, DeviceChannel channel) : base(id, channel) { }

	/// <summary>
	/// Returns a textual value that identifies a scanned RFID tag.
	///
	/// The format will be HH:HH:HH:HH, where HH is a hexadecimal byte value.
	/// E.g. 00:00:00:01
	///
	/// When receiving an interrupt about an empty reader buffer, "-" will be
	/// returned, which means that there is no active tag and the serial number
	/// is zero.
	/// </summary>
	/// <example>00:00:00:01</example>
	public override object Value => _value;

	public override void SetValue(object obj)
	{
		int number = obj as int? ?? 0;

		string stringValue = cDefaultValue;

		if (number != 0)
		{
			stringValue = IntToSerialNumber(number);
		}

		if (_value != stringValue)
		{
			_value = stringValue;
			DispatchValue();
		}
	}

	private static string IntToSerialNumber(int number)
	{
		var array = BitConverter.GetBytes(number);
		return $"{array[0]:X2}:{array[1]:X2}:{array[2]:X2}:{array[3]:X2}";
	}
}
