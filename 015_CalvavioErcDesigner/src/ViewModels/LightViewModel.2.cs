using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.DataModels;
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace Calvavio.ErcDesigner.ViewModels;

public class LightViewModel : ResourceViewModelBase
{
	public static string[] LightTypes => DmxChannelLayout.BasicTypes.Select(t => t.ToString()).ToArray();

	public override ResourceType ResourceType => ResourceType.Light;

	public override string ResourceCollectionName => "Lights";

	public ObservableCollection<LightModel> ItemCollection => _itemCollection;
	private readonly ObservableCollection<LightModel> _itemCollection = new();

	private readonly DispatcherTimer _updateTimer;
	private bool _updateBusy;

	public LightViewModel()
	{
		ConnectionService.Instance.ConnectionModel.PropertyChanged += ConnectionModel_PropertyChanged;

		_updateTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(125) };
		_updateTimer.Tick += UpdateTimer_Tick;
	}

	protected override void SetupFilter()
	{
		AvailableChannels.Filter = item =>
		{
			bool ret = false;
			if (SelectedItem is LightModel model && item is DeviceChannelModel channel && channel.ResourceType == ResourceType)
				ret = channel.LightType == model.LightType && (string.IsNullOrEmpty(channel.AssignedObjectId) || channel.AssignedObjectId == model.Id || !RoomDirector.Instance.Preferences.ShowUnassignedChannelsOnly);
			return ret;
		};
	}

	private async void UpdateTimer_Tick(object sender, EventArgs e)
	{
		if (_updateBusy)
			return;

		_updateBusy = true;
		try
		{
			if (SelectedItem is LightModel light)
				await light?.SendTestCommandOnChangeAsync();
		}
		finally
		{
			_updateBusy = false;
		}
	}

	private void ConnectionModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(ConnectionService.Instance.ConnectionModel.TestMode))
		{
			if (ConnectionService.Instance.ConnectionModel.TestMode == TestMode.Configured)
				_updateTimer.Start();
			else
				_updateTimer.Stop();
		}
	}

	internal async Task HandleConfigFinishedAsync()
	{
		foreach (var item in _itemCollection)
		{
			if (item.ResetSettings != null)
			{
				item.UseResetValue();
				await item.SendTestCommandOnChangeAsync(forceUpdate: true);
			}
		}
	}

	protected override void OnSelectedChanged()
	{
		if (SelectedItem is LightModel light)
		{
			_ = light.SendTestCommandOnChangeAsync(forceUpdate: true);
		}
	}

	public override void SetRoom(RoomModel room)
	{
		var usedLightIds = (room.ResourceConfiguration.DmxGroups ?? Array.Empty<Calvavio.ErcBasics.Config.CfgDmxGroup>())
			.Select(group => group?.EffectiveObjectId)
			.Where(id => !string.IsNullOrWhiteSpace(id))
			.ToHashSet(StringComparer.OrdinalIgnoreCase);

		foreach (var cfg in room.ResourceConfiguration.Lights)
		{
			if (usedLightIds.Contains(cfg.Id) && string.IsNullOrWhiteSpace(cfg.DeviceId) && cfg.ChannelId == 0)
				continue;

			var resetCommand = room.LogicConfiguration.ResetDefaults.Commands.FirstOrDefault(x => x.ObjectId == cfg.Id);
			var startCommand = room.LogicConfiguration.StartDefaults.Commands.FirstOrDefault(x => x.ObjectId == cfg.Id);

			_itemCollection.Add(new LightModel(cfg.LightType,
				resetCommand?.Attributes?.Select(a => new AttributeModel { Attribute = a.Name, Value = a.Value.ToObject(a.DataType) }),
				startCommand?.Attributes?.Select(a => new AttributeModel { Attribute = a.Name, Value = a.Value.ToObject(a.DataType) })) {
				Id = cfg.Id,
				Group = cfg.Group,
				Subgroup = cfg.Subgroup,
				DeviceChannel = RoomDirector.Instance.LinkDeviceChannel(cfg.DeviceId, cfg.ChannelId, cfg.Id, ResourceType.Light, cfg.LightType),
				Monitor = cfg.Monitor
			});
		}
	}

	public override void CloseRoom()
	{
		_itemCollection.ClearOneByOne();
	}

	public override void SaveRoom(RoomModel currentRoom)
	{
		var lights = new List<Calvavio.ErcBasics.Config.CfgLight>();
		foreach (var item in _itemCollection.Where(item => item is not DmxGroupModel))
		{
			lights.Add(new Calvavio.ErcBasics.Config.CfgLight {
				Id = item.Id,
				Group = item.Group,
				Subgroup = item.Subgroup,
				DeviceId = item.DeviceChannel?.Device?.Id,
				ChannelId = item.DeviceChannel?.Id ?? 0,
				LightType = item.LightType,
				Monitor = item.Monitor
			});

			if (item.ResetSettings != null)
			{
				currentRoom.LogicConfiguration.ResetDefaults.Commands.Add(new Calvavio.ErcBasics.Config.CfgCommand {
					ObjectId = item.Id,
					CommandType = ErcBasics.Types.CommandType.SetAttribute,
					Attributes = item.ResetSettings.GetAttributes(item.LightType).Select(at => {
						string value = TypeHelper.ToStringAndType(at.Value, out DataType type);
						return new Calvavio.ErcBasics.Config.CfgAttribute { Name = at.Attribute, Value = value, DataType = type };
					}).ToArray()
				});
			}

			if (item.StartSettings != null)
			{
				currentRoom.LogicConfiguration.StartDefaults.Commands.Add(new Calvavio.ErcBasics.Config.CfgCommand {
					ObjectId = item.Id,
					CommandType = ErcBasics.Types.CommandType.SetAttribute,
					Attributes = item.StartSettings.GetAttributes(item.LightType).Select(at => {
						string value = TypeHelper.ToStringAndType(at.Value, out DataType type);
						return new Calvavio.ErcBasics.Config.CfgAttribute { Name = at.Attribute, Value = value, DataType = type };
					}).ToArray()
				});
			}
		}

		currentRoom.ResourceConfiguration.Lights = lights.ToArray();
	}

	public LightModel NewItem(ErcBasics.Types.LightType lightType, string objectId)
	{
		var item = new LightModel(lightType) { Id = objectId, Monitor = true };
		_itemCollection.Add(item);
		return item;
	}

	public void DeleteItem(LightModel item)
	{
		_itemCollection.Remove(item);
	}

	internal void AddDmxGroup(DmxGroupModel group)
	{
		if (group != null && !_itemCollection.Contains(group))
			_itemCollection.Add(group);
	}

	internal void RemoveDmxGroup(DmxGroupModel group)
	{
		if (ReferenceEquals(SelectedItem, group))
			SelectedItem = null;

		_itemCollection.Remove(group);
	}
}
