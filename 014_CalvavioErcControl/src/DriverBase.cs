using Calvavio.CommandInterface.Dtos;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcControl
{
    public abstract class DriverBase
    {
        public string HardwareId { get; protected set; } = String.Empty;
        public string Name { get; private set; } = String.Empty;
        public abstract void Start(IDriverStateHandler driverStateHandler, DeviceChannel[] channels);
        public abstract void Stop();
        public abstract DeviceConnectionState GetConnectionState();
        public abstract void RequestStatus();

        public virtual void Initialize(DriverSettings driverSettings)
        {
            HardwareId = driverSettings.HardwareId;
        }

        public virtual void SetName(string name)
        {
            Name = name;
        }

        public virtual void SetOutput(DeviceChannel channel, int value) {}

        /// <summary>
        /// Sets percentage output for channel; 50% ⇒ 50% on-time in every PWM period 
        /// </summary> 
        /// <remarks>Percentage can be negative; negative percentage will drain power</remarks>
        public virtual void SetProportion(DeviceChannel channel, double value, TimeSpan transitionDuration) { }
        /// <summary>
        /// Pulses output for channel for specified duration; 
        /// additional pulses can be enqueued
        /// </summary>
        public virtual void Pulse(DeviceChannel channel, int value, TimeSpan duration) { }
        /// <summary>
        /// Repeats a high/low pulse train infinitely; 
        /// queue will be cleared; 
        /// queuing pulses is not supported
        /// </summary>
        public virtual void PulseTrain(DeviceChannel channel, TimeSpan durationHigh, TimeSpan durationLow) { }
        public virtual void ExecuteCommand(DeviceChannel channel, byte[] command) { }
        public virtual void SendCommand(DtoCommand dtoCommand) { }
        public virtual bool SendDmxValues(byte[] values) { return false; }

        /// <summary>
        /// Flush command queue
        /// </summary>
        public virtual void FlushCommands() { }
    }
}
