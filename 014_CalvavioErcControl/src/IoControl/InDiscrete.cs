/*
 * Discrete input that holds an int state, optionally inverted, and publishes it only when it
 * changes.
 */
namespace Calvavio.ErcControl.IoControl
{
    internal class InDiscrete : InputBase
    {
        private int _value;
        
        /// <summary> Determines if the boolean value is inverted by this input channel. </summary>
        public bool Invert { get; set; } 

        public InDiscrete(string id, DeviceChannel channel)
            : base(id, channel)
        {
        }

        #region ChannelBase overrides

        public override object Value => _value;

        #endregion

        #region InputBase overrides

        public override void SetValue(object obj)
        {
            // The object must be a boxed int, or the unboxing cast throws. Inverting maps 0 to 1
            // and any nonzero value to 0.
            int value = (int)obj;
            if (Invert)
                value = value == 0 ? 1 : 0;

            if (_value == value)
                return;

            _value = value;
            DispatchValue();
        }

        #endregion
    }
}
