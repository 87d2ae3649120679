using Calvavio.ErcControl.Dispatcher;

namespace Calvavio.ErcControl.IoControl;

public abstract class ChannelBase
{
	private readonly string _id;
	private readonly DeviceChannel _channel;

	/// <summary>
	/// Gets the current communications value of the channel.
	///
	/// Input channels return values reportable by a controller; those values
	/// are read by the master program and sent to a front-end application.
	///
	/// Output channels return values sent by a front-end application to a
	/// controller. Such values are sent to a controller on command.
	/// </summary>
	public abstract object Value { get; }

	public ChannelBase(string id, DeviceChannel channel)
	{
		_id = id;
		_channel = channel;
	}

	public string Id => _id;

	public DeviceChannel Channel => _channel;
}
