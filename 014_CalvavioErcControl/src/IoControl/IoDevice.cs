/*
 * Extends the base I/O device with servo and display controllers built from configuration:
 * actuators on 12-channel nodes with controller id 1 become servos grouped per node, and smart
 * objects on 3-channel nodes with controller id 2 become display controllers. Start runs the base
 * start, then subscribes each servo key, each display id and "CommandSequence" with the
 * dispatcher. Stop removes these subscriptions, disposes the servo controllers and clears both
 * lists before stopping the base.
 */
using Calvavio.ErcBasics;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl.Dispatcher;
using Calvavio.ErcControl.ErcBoxes;
using Calvavio.ErcControl.PodControllers;
using Calvavio.ErcControl.Services;

namespace Calvavio.ErcControl.IoControl;

public class IoDevice : IoDeviceBase, ICommandSubscriber
{
	#region Controller id definitions

	//
	// These controller id definitions has to be compatible with the corresponding firmwares.
	//
	// Also ID 0 for GeneralController is hardcoded elsewhere. Do not change even it is not defined here.
	//

	private const int cServoControllerId = 1;
	private const int cDisplayControllerId = 2;

	#endregion

	private readonly List<ServoController> _servoControllers = [];
	private readonly List<DisplayController> _displayControllers = [];

	public IoDevice(UdpBoxManager udpBoxManager,
		GameInfoService gameInfoService) : base(udpBoxManager, gameInfoService)
	{
	}

	public GameInfoService GameInfoService => _gameInfoService;

	public override void Start(ResourceConfiguration cfg)
	{
		base.Start(cfg);

		foreach (var servoController in _servoControllers)
		{
			foreach (var servo in servoController.Servos)
			{
				// Each servo key routes to its owning controller, so one servo controller receives
				// commands for all of its servos.
				CommandDispatcher.Instance.Subscribe(servo.Key, servoController);
			}
		}

		foreach (var displayController in _displayControllers)
		{
			CommandDispatcher.Instance.Subscribe(displayController.Id, displayController);
		}

		CommandDispatcher.Instance.Subscribe("CommandSequence", this);
	}

	protected override void CreateSmartObjectsForDevice(IEnumerable<CfgExternalObject> smartObjects)
	{
		foreach (var cfgDisplay in smartObjects)
		{
			// A smart object is skipped when its channel is missing, is not on a 3-channel node,
			// or does not carry the display controller id.
			var foundChannel = _channels
				.FirstOrDefault(ch => ch.Id == cfgDisplay.ChannelId);

			if (foundChannel == null)
				continue;

			if (foundChannel.NodeType != DeviceNodeType.Controller3Ch)
				continue;
			if (foundChannel.ControllerId != cDisplayControllerId)
				continue;

			_displayControllers.Add(new DisplayController(this, cfgDisplay.Id, foundChannel));
		}
	}

	protected override void CreateActuatorsForDevice(
		IEnumerable<CfgActuator> actuators)
	{
		// The copy lets the loop enumerate the original actuators while servos are removed; only
		// the actuators left in the copy go to the base class.
		var filteredActuators = actuators.ToList();

		foreach (var actuator in actuators)
		{
			var foundChannel = _channels
				.FirstOrDefault(ch => ch.Id == actuator.ChannelId);

			if (foundChannel == null)
				continue;

			if (foundChannel.NodeType != DeviceNodeType.Controller12Ch)
				continue;

			if (foundChannel.ControllerId != cServoControllerId)
				continue;

			// There is one servo controller per node id, so two actuators on node 5 end up as two
			// servos on the same controller.
			var servoController = _servoControllers.FirstOrDefault(x => x.Id == foundChannel.NodeId);

			if (servoController == null)
			{
				servoController = new ServoController(this, foundChannel.NodeId);
				_servoControllers.Add(servoController);
			}

			servoController.AddServo(actuator.Id, foundChannel);

			// Just to be sure it is not added to the _actuators list
			filteredActuators.Remove(actuator);
		}

		base.CreateActuatorsForDevice(filteredActuators);
	}

	public override void Stop()
	{
		// Subscriptions are removed before the servo controllers are disposed and both lists are
		// cleared, and the base is stopped last.
		CommandDispatcher.Instance.Unsubscribe("CommandSequence", this);

		foreach (var displayController in _displayControllers)
		{
			CommandDispatcher.Instance.Unsubscribe(displayController.Id, displayController);
		}

		foreach (var servoController in _servoControllers)
		{
			foreach (var servo in servoController.Servos)
			{
				CommandDispatcher.Instance.Unsubscribe(servo.Key, servoController);
			}
			servoController.Dispose();
		}

		_servoControllers.Clear();
		_displayControllers.Clear();

		base.Stop();
	}

	public void HandleCommand(DispatchableCommand command)
	{
		// Enabling complex commands flushes each servo controller's queued steps once,
		// non-recurrently, and then flushes the driver's commands if a driver exists.
		if (command.CommandType == CommandType.Sequence_EnableComplexCommands)
		{
			foreach (var servoController in _servoControllers)
			{
				servoController.FlushServoSteps(recurrent: false);
			}

			_driver?.FlushCommands();
		}
	}

	public override void ProcessControllerDependent(NodeStatus nodeStatus, byte[] status)
	{
		switch (nodeStatus.NodeType)
		{
			case DeviceNodeType.ResourceController:
				break;
			case DeviceNodeType.Controller12Ch:
				// Status is passed on only for 12-channel nodes with a servo-controller channel; a
				// node that has no matching servo controller is ignored.
				if (nodeStatus.Channels.Any(channel => channel.ControllerId == cServoControllerId))
				{
					var servoController = _servoControllers.FirstOrDefault(sc => sc.Id == nodeStatus.NodeId);

					servoController?.ProcessStatus(status);
				}

				break;
			case DeviceNodeType.Controller3Ch:
				break;
			default:
				break;
		}
	}
}
