/*
 * Tag reader input that turns the reported int into a colon-separated hex serial and shows a dash
 * when no tag is present.
 */
namespace Calvavio.ErcControl.IoControl
{
    internal class InRfid : InputBase
    {
        private const string cDefaultValue = "-";

        private string _value = cDefaultValue;

        public InRfid(string id, DeviceChannel channel)
            : base(id, channel)
        {
        }

        #region ChannelBase overrides

        public override object Value => _value;

        #endregion

        #region InputBase overrides

        public override void SetValue(object obj)
        {
            // A value that is not a boxed int counts as zero, which means no tag.
            int rfidValue = obj as int? ?? 0;

            string value;
            if (rfidValue != 0L)
                value = IntToSerialNumber(rfidValue);
            else
                value = cDefaultValue;

            if (_value == value)
                return;

            _value = value;
            DispatchValue();
        }

        #endregion

        private static string IntToSerialNumber(int number)
        {
            // GetBytes uses the machine's byte order, so 0x0A0B0C0D becomes 0D:0C:0B:0A on a
            // little-endian host.
            byte[] bytes = BitConverter.GetBytes(number);
            return $"{bytes[0]:X2}:{bytes[1]:X2}:{bytes[2]:X2}:{bytes[3]:X2}";
        }
    }
}
