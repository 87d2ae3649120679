/*
 * Base for channels that pairs a channel instance id with its device channel definition; each
 * subclass supplies its current value as an object.
 */
namespace Calvavio.ErcControl.IoControl
{
    public abstract class ChannelBase
    {
        private readonly string _id;
        private readonly DeviceChannel _channel;
        
        /// <summary> Unique identifier for the input channel instance. </summary> 
        public string Id => _id;
        
        public DeviceChannel Channel => _channel;
        public abstract object Value { get; }

        public ChannelBase(string id, DeviceChannel channel)
        {
            _id = id;
            _channel = channel;
        }
    }
}
