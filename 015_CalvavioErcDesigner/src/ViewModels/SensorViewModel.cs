/*
 * Holds the room's sensors as editable models. SetRoom builds each one by joining a sensor's
 * resource configuration with the logic-side setup that has the same Id, and links its device
 * channel. Hysteresis and thresholds are stored as fractions but held here as percentages, so
 * SetRoom multiplies them by 100 and SaveRoom divides them back. SaveRoom rebuilds both arrays
 * from the collection, replacing whatever the room held before.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Services;

namespace Calvavio.ErcDesigner.ViewModels;

public class SensorViewModel : ResourceViewModelBase
{
    public ObservableCollection<SensorModel> ItemCollection => _itemCollection;

    public override ResourceType ResourceType => ResourceType.Sensor;

    public override string ResourceCollectionName => "Sensors";

    public override void SetRoom(RoomModel room)
    {
        foreach (var cfg in room.ResourceConfiguration.Sensors)
        {
            var sensorModel = new SensorModel
            {
                Id = cfg.Id,
                Group = cfg.Group,
                Subgroup = cfg.Subgroup,
                DeviceChannel = RoomDirector.Instance.LinkDeviceChannel(cfg.DeviceId, cfg.ChannelId, cfg.Id, ResourceType.Sensor),
            };

            // A sensor without a matching setup keeps the model's defaults. If several setups
            // share an Id, only the first one is used.
            var sensorSetup = room.LogicConfiguration.SensorSetups.FirstOrDefault(x => x.Id == cfg.Id);
            if (sensorSetup is not null)
            {
                sensorModel.MinValue = sensorSetup.MinValue;
                sensorModel.MaxValue = sensorSetup.MaxValue;
                // Stored as fraction (0.10); UI shows a percentage.
                sensorModel.Hysteresis = sensorSetup.Hysteresis * 100.0;
                // Example: stored thresholds of 0.25 and 0.5 appear as 25 and 50.
                ObservableCollectionHelper.AddRange(sensorModel.Thresholds, sensorSetup.Thresholds.Select(th => new ThresholdModel { Threshold = th * 100.0 }));
            }

            sensorModel.CalculateAreas();
            _itemCollection.Add(sensorModel);
        }
    }

    public override void CloseRoom()
    {
        ObservableCollectionHelper.ClearOneByOne(_itemCollection);
    }

    public override void SaveRoom(RoomModel currentRoom)
    {
        var sensors = new List<CfgSensor>();
        foreach (var itemModel in _itemCollection)
        {
            sensors.Add(new CfgSensor
            {
                Id = itemModel.Id,
                Group = itemModel.Group,
                Subgroup = itemModel.Subgroup,
                DeviceId = itemModel.DeviceChannel?.Device?.Id,
                ChannelId = itemModel.DeviceChannel?.Id ?? 0,
            });
        }

        var setups = new List<CfgSensorSetup>();
        foreach (var itemModel in _itemCollection)
        {
            setups.Add(new CfgSensorSetup
            {
                Id = itemModel.Id,
                MinValue = itemModel.MinValue,
                MaxValue = itemModel.MaxValue,
                Hysteresis = itemModel.Hysteresis / 100.0,
                Thresholds = itemModel.Thresholds.Select(th => Math.Round(th.Threshold / 100.0, 3)).ToArray(),
            });
        }

        currentRoom.ResourceConfiguration.Sensors = sensors.ToArray();
        currentRoom.LogicConfiguration.SensorSetups = setups.ToArray();
    }

    /// <summary>
    /// A new sensor starts with a range of 0 to 1024, 10 percent hysteresis and one threshold at 50
    /// percent, which saves as 0.5.
    /// </summary>
    public SensorModel NewItem(string objectId)
    {
        var sensor = new SensorModel
        {
            Id = RoomDirector.Instance.CreateNewObjectId(objectId),
            MinValue = 0,
            MaxValue = 1024,
            Hysteresis = 10.0,
        };
        sensor.Thresholds.Add(new ThresholdModel { Threshold = 50.0 });
        _itemCollection.Add(sensor);
        return sensor;
    }

    public void DeleteItem(SensorModel item)
    {
        _itemCollection.Remove(item);
    }

    private readonly ObservableCollection<SensorModel> _itemCollection = new();
}
