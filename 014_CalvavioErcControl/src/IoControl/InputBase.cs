/*
 * Base for inputs that publish their value to the data point manager under the channel Id. An
 * input can be switched into a simulation mode, in which values supplied by commands are published
 * instead of the hardware value.
 */
using Calvavio.ErcControl.Dispatcher;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcControl.IoControl
{
    internal abstract class InputBase : ChannelBase, ICommandSubscriber
    {
        private bool _isSimulated;
        private object _simulatedValue;

        public InputBase(string id, DeviceChannel channel)
            : base(id, channel)
        {
        }

        public abstract void SetValue(object obj);

        public void DispatchValue()
        {
            object value = _isSimulated ? _simulatedValue : Value;
            DataPointManager.Instance.SetDataPointValue(Id, value);
        }

        public void HandleCommand(DispatchableCommand command)
        {
            switch (command.CommandType)
            {
                case CommandType.StartSimulation:
                case CommandType.CommandSimulationStart:
                    // Nothing is published on entering simulation, so the last hardware value
                    // stays visible until a NewInValue command arrives.
                    if (!_isSimulated)
                    {
                        _simulatedValue = Value;
                    }
                    _isSimulated = true;
                    break;
                case CommandType.StopSimulation:
                case CommandType.CommandSimulationStop:
                    if (_isSimulated)
                    {
                        // Leaving simulation republishes the hardware value, so the data point
                        // stops showing the simulated one.
                        _isSimulated = false;
                        DispatchValue();
                    }
                    break;
                case CommandType.NewInValue:
                case CommandType.CommandSimulationUpdateValue:
                    if (_isSimulated)
                    {
                        command.TryGetAttribute<object>("Value", out _simulatedValue);
                        DispatchValue();
                    }
                    break;
            }
        }
    }
}
