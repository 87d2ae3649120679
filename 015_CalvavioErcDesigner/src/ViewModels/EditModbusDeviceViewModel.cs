/*
 * Holds editable copies of a Modbus device's name and unit ID next to its gateway. The constructor
 * fills them from the device, and UnitIdText starts as the unit ID in text form.
 */
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.ViewModels;

public class EditModbusDeviceViewModel
{
	private readonly DeviceModel _gateway;
	private readonly ModbusDeviceModel _modbusDevice;

	public DeviceModel Gateway => _gateway;
	public ModbusDeviceModel ModbusDevice => _modbusDevice;
	public string DeviceName { get; set; }
	public int UnitId { get; set; }
	public string UnitIdText { get; set; }

	public EditModbusDeviceViewModel(DeviceModel gateway, ModbusDeviceModel modbusDevice)
	{
		_gateway = gateway;
		_modbusDevice = modbusDevice;

		DeviceName = modbusDevice.Name;
		UnitId = modbusDevice.UnitId;
		UnitIdText = UnitId.ToString();
	}
}
