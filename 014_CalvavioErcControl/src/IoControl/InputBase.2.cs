/*
 * Base for input channels: subclasses store a value and call DispatchValue, which publishes it
 * under the channel id to the data point manager, or publishes the last simulated value instead
 * while simulation is on.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl.Dispatcher;

namespace Calvavio.ErcControl.IoControl;

internal abstract class InputBase : ChannelBase, ICommandSubscriber
{
	private bool _isSimulated;
	private object? _simulatedValue;

	public InputBase(string id, DeviceChannel channel) : base(id, channel) { }

	public void DispatchValue()
	{
		var value = _isSimulated ? _simulatedValue! : Value;

		DataPointManager.Instance.SetDataPointValue(Id, value);
	}
	public abstract void SetValue(object obj);

	public void HandleCommand(DispatchableCommand command)
	{
		switch (command.CommandType)
		{
			case CommandType.DataPoint_StartSimulation:
				_isSimulated = true;
				break;
			case CommandType.DataPoint_StopSimulation:
				// Stopping simulation republishes the real Value so subscribers drop the simulated
				// one.
				if (_isSimulated)
				{
					_isSimulated = false;
					DispatchValue();
				}
				break;
			case CommandType.DataPoint_SetSimulationValue:
				if (_isSimulated)
				{
					// An out argument is always assigned, so the stored simulated value is
					// replaced even when the command has no Value attribute.
					command.TryGetAttribute("Value", out _simulatedValue);
					DispatchValue();
				}
				break;
			default:
				break;
		}
	}
}
