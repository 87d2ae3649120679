/*
 * Text input that stores the reported object's string form, treats null as an empty string, and
 * publishes the text only when it changes.
 */
namespace Calvavio.ErcControl.IoControl
{
    internal class InText : InputBase
    {
        private string _value = string.Empty;

        public InText(string id, DeviceChannel channel)
            : base(id, channel)
        {
        }

        #region ChannelBase overrides

        public override object Value => _value;

        #endregion

        #region InputBase overrides
        public override void SetValue(object obj)
        {
            var newString = obj?.ToString() ?? string.Empty;
            if (_value == newString)
                return;

            _value = newString;
            DispatchValue();
        }
        #endregion
    }
}
