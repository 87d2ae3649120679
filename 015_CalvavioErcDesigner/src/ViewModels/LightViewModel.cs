/*
 * Manages the room's lights. SetRoom builds a LightModel for each configured light with its reset,
 * start, work-light and demo defaults, and SaveRoom writes the lights and all four default sets
 * back into the room configuration. While the shared connection model reports the Configured test
 * mode, a 125 ms timer pushes test commands for the selected light; any other mode stops it.
 * Selecting a light either starts dimmer test editing or sends a one-off test command. DMX group
 * models can share the item list but are never saved as lights.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.DataModels;
using Telerik.Windows.Controls;

namespace Calvavio.ErcDesigner.ViewModels
{
    public class LightViewModel : ResourceViewModelBase
    {
        #region Fields

        /// <summary>
        /// Holds plain lights and DMX group models alike; SaveRoom filters the groups out by type.
        /// </summary>
        private readonly ObservableCollection<LightModel> _itemCollection = [ ];
        private readonly DispatcherTimer _updateTimer;
        /// <summary>
        /// True while a tick's send is awaited, so later ticks skip instead of overlapping it.
        /// </summary>
        private bool _updateBusy;

        #endregion Fields

        #region Constructors

        public LightViewModel()
        {
            // The timer is created stopped and only runs while the test mode is Configured.
            ConnectionService.Instance.ConnectionModel.PropertyChanged += ConnectionModel_PropertyChanged;
            _updateTimer = new() { Interval = TimeSpan.FromMilliseconds(125) };
            _updateTimer.Tick += UpdateTimer_Tick;
        }

        #endregion Constructors

        #region Properties

        public ObservableCollection<LightModel> ItemCollection => _itemCollection;

        /// <summary>
        /// Builds a new string array from the basic DMX types on every read.
        /// </summary>
        public static string[] LightTypes
            => DmxChannelLayout.BasicTypes.Select(t => t.ToString()).ToArray();

        public override ResourceType ResourceType => ResourceType.Light;
        public override string ResourceCollectionName => "Lights";

        #endregion Properties

        #region Methods

        protected override void SetupFilter()
        {
            // A channel passes only when a light is selected, the channel has this resource type
            // and the selected light's type, and it is free, already assigned to the selected
            // light, or the unassigned-only preference is off. Example: a channel assigned to
            // another light shows only when ShowUnassignedChannelsOnly is false.
            AvailableChannels.Filter = item =>
            {
                bool passes = false;
                if (SelectedItem != null)
                {
                    LightModel light = SelectedItem as LightModel;
                    DeviceChannelModel channel = item as DeviceChannelModel;
                    if (channel != null && channel.ResourceType == ResourceType)
                    {
                        passes = (channel.LightType == light.LightType &&
                            (string.IsNullOrEmpty(channel.AssignedObjectId) ||
                             channel.AssignedObjectId == light.Id ||
                             !RoomDirector.Instance.Preferences.ShowUnassignedChannelsOnly));
                    }
                }
                return passes;
            };
        }   

        internal async Task HandleConfigFinishedAsync()
        {
            foreach (var item in _itemCollection)
            {
                if (item.ResetSettings != null)
                {
                    item.UseResetValue();
                    await item.SendTestCommandOnChangeAsync(force: true);
                }
            }
        }

        private async void UpdateTimer_Tick(object sender, EventArgs e)
        {
            // A send longer than 125 ms makes the following ticks return at once rather than queue
            // up.
            if (!_updateBusy)
            {
                _updateBusy = true;
                try
                {
                    if (SelectedItem != null) 
                    {
                        await (SelectedItem as LightModel)?.SendTestCommandOnChangeAsync();
                    }
                }
                finally
                {
                    // Reset in finally so an exception from the send does not leave later ticks
                    // skipping forever.
                    _updateBusy = false;
                }
            }
        }

        private void ConnectionModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only test mode changes matter; other connection properties are ignored.
            if (e.PropertyName == nameof(ConnectionService.Instance.ConnectionModel.TestMode))
            {
                TestMode mode = ConnectionService.Instance.ConnectionModel.TestMode;
                switch (mode)
                {
                    case TestMode.Configured:
                        // start test editing if required
                        if (SelectedItem is LightModel light && light.IsDmxDimmer)
                        {
                            light.BeginTestEditing();
                        }
                        // Starts even with no selection; each tick then does nothing until a light
                        // is selected.
                        _updateTimer.Start();
                        break;
                    default:
                        _updateTimer.Stop();
                        // Only Disconnected and Connected reset live level and color to null, and
                        // only on DMX lights. Any other non-Configured mode just stops the timer.
                        if (mode == TestMode.Disconnected || mode == TestMode.Connected)
                        {
                            foreach (LightModel dmxLight in _itemCollection.Where(item => item.IsDmxLight))
                            {
                                dmxLight.LightLevelFraction = null;
                                dmxLight.LiveLightColor = null;
                            }
                        }
                        break;
                }
            }
        }

        internal async Task ApplyResetTestValuesAsync(EventHubConnector hub, Func<bool> isCurrentSetup)
        {
            foreach (LightModel light in _itemCollection)
            {
                // Checked before each light so that a setup change midway stops the remaining
                // reset commands; lights already sent stay sent.
                if (!isCurrentSetup())
                    return;

                // Each light supplies its id and attributes, and the hub sends them as a
                // SetAttributes command with the final flag true. Lights are awaited one after
                // another, not in parallel.
                await light.SendResetTestCommandAsync((id, attributes) => hub.InvokeCommand(
                    id, CommandType.Send, attributes, true));
            }
        }

        protected override void OnSelectedChanged()
        {
            if (SelectedItem is LightModel light)
            {
                if (light.IsDmxDimmer)
                {
                    light.BeginTestEditing();
                }
                else
                {
                    // The send is started with preferColorSetLight set and not awaited.
                    _ = light.SendTestCommandOnChangeAsync(force: true);
                }
            }
        }

        internal Task PreviewSelectedDimmerAsync(LightModel light, Func<LightModel, Task> send = null)
        {
            // Returns a completed task without sending unless the light is a DMX dimmer, is the
            // selected item by reference, and the test setup is ready for preview.
            if (!light.IsDmxDimmer || 
                !ReferenceEquals(light, SelectedItem) ||
                !RoomDirector.ConnectionModel.TestSetupReadyForPreview)
            {
                return Task.CompletedTask;
            }

            // A supplied delegate replaces the default send, which passes true as its first
            // argument.
            if (send != null)
                return send(light);
            return light.SendTestCommandOnChangeAsync(true);
        }

        public override void SetRoom(RoomModel room)
        {
            // Collects the DMX groups' effective object ids case-insensitively, skipping null
            // groups and blank ids; a missing group array counts as empty.
            HashSet<string> effectObjectIds = (room.ResourceConfiguration.DmxGroups ?? System.Array.Empty<CfgDmxGroup>())
                .Select(group => group?.EffectiveObjectId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToHashSet(System.StringComparer.OrdinalIgnoreCase);

            foreach (CfgLight light in room.ResourceConfiguration.Lights)
            {
                // Entries of a DMX group without a channel link are skipped.
                bool effectOwned = effectObjectIds.Contains(light.Id);
                // A light counts as linked when it names a device or a non-zero channel.
                bool linkedLight = !string.IsNullOrWhiteSpace(light.DeviceId) || light.ChannelId != 0;

                // Example: a light with id fx1 that matches a group's effective id in any letter
                // case and has no device or channel is skipped; the same light with channel 3 is
                // kept.
                if (!effectOwned || linkedLight)
                {
                   // Reset and start defaults are looked up by the light id; a light without an
                   // entry gets null arrays.
                   AttributeModel[] defaultResetCommands = GetDefaultAttributes(room.LogicConfiguration.ResetDefaults.Commands, light.Id);
                   AttributeModel[] defaultStartCommands = GetDefaultAttributes(room.LogicConfiguration.StartDefaults.Commands, light.Id);
                   LightModel item = new(light.LightType, defaultResetCommands, defaultStartCommands)
                    {
                        Id = light.Id,
                        Group = light.Group,
                        Subgroup = light.Subgroup,
                        DeviceChannel = RoomDirector.Instance.LinkDeviceChannel(light.DeviceId, light.ChannelId, light.Id, ResourceType.Light, light.LightType),
                        Monitor = light.Monitor,
                    };
                    // Work-light and demo overrides are loaded after construction from their
                    // optional default sets.
                    LoadOverrideValues(item, room.LogicConfiguration);
                    _itemCollection.Add(item);
                }
            }
        }
        public override void CloseRoom()
        {
            ObservableCollectionHelper.ClearOneByOne(_itemCollection);
        }
        public override void SaveRoom(RoomModel currentRoom)
        {
            List<CfgLight> lights = [ ];
            // DMX group models are excluded, so only real lights are written and get reset and
            // start defaults.
            foreach (LightModel item in _itemCollection.Where(item => item is not DmxGroupModel))
            {
                // An unlinked light saves a null device id and channel 0, which SetRoom reads back
                // as unlinked.
                lights.Add(new CfgLight
                {
                    Id = item.Id,
                    Group = item.Group,
                    Subgroup = item.Subgroup,
                    DeviceId = item.DeviceChannel?.Device?.Id,
                    ChannelId = item.DeviceChannel?.Id ?? 0,
                    LightType = item.LightType,
                    Monitor = item.Monitor,
                });

                // SaveDefault adds nothing when a light's settings are null.
                SaveDefault(currentRoom.LogicConfiguration.ResetDefaults.Commands, item.Id, item.LightType, item.ResetSettings);
                SaveDefault(currentRoom.LogicConfiguration.StartDefaults.Commands, item.Id, item.LightType, item.StartSettings);
            }
            currentRoom.ResourceConfiguration.Lights = [.. lights];
            // Work-light and demo defaults are rebuilt as new objects and assigned, not added to
            // the old ones.
            SaveOverrideDefaults(currentRoom.LogicConfiguration);
        }
        internal void SaveOverrideDefaults(LogicConfiguration configuration)
        {
            configuration.WorkLightDefaults = SaveOverrideDefaults(light => light.WorkLightSettings, item => item.WorkSceneId);
            configuration.DemoLightDefaults = SaveOverrideDefaults(light => light.DemoSettings, item => item.DemoSceneId);
        }

        internal static void LoadOverrideValues(LightModel light, LogicConfiguration configuration)
        {
            light.LoadOverrideValues(
                GetDefaultAttributes(configuration.WorkLightDefaults?.Commands, light.Id),
                GetDefaultAttributes(configuration.DemoLightDefaults?.Commands, light.Id));
        }

        /// <summary>
        /// Writes one command per light that supports override defaults and has settings, then lets
        /// the external object view model add scene entries keyed by the selected scene id. An
        /// empty result becomes null, so the configuration holds no empty default set.
        /// </summary>
        private CfgDefaults SaveOverrideDefaults(
            Func<LightModel, LightSettingsModel> selectSettings,
            Func<ExternalObjectModel, Guid> selectScene)
        {
            CfgDefaults defaults = new();
            foreach (LightModel light in _itemCollection.Where(light => light.SupportsOverrideDefaults))
            {
                SaveDefault(defaults.Commands, light.Id, light.LightType, selectSettings(light));
            }
            RoomDirector.Instance.ExternalObjectViewModel.AddSceneDefaults(defaults, selectScene);
            return defaults.Commands.Count == 0 ? null : defaults;
        }

        internal static AttributeModel[] GetDefaultAttributes(IEnumerable<CfgCommand> commands, string objectId)
        {
            // Takes the first command whose id matches exactly and case-sensitively. A null
            // command list, no match or null attributes all yield null, not an empty array.
            CfgCommand command = commands?.FirstOrDefault(command => command.ObjectId == objectId);
            return command?.Attributes?.Select(attribute => new AttributeModel
            {
                Attribute = attribute.Name,
                Value = TypeHelper.ToObject(attribute.Value, attribute.DataType),
            }).ToArray();
        }

        internal static void SaveDefault(ICollection<CfgCommand> commands, string objectId, LightType lightType, LightSettingsModel settings)
        {
            // Null settings add no command, so that light has no entry in these defaults.
            if (settings == null)
                return;

            commands.Add(new CfgCommand
            {
                ObjectId = objectId,
                CommandType = CommandType.Send,
                Attributes = settings.GetAttributes(lightType)
                    .Select(attribute =>
                    {
                        // Each value is stored as a string plus its data type, the pair that
                        // GetDefaultAttributes turns back into an object through
                        // TypeHelper.ToObject.
                        string attributeValue = TypeHelper.ToStringAndType(attribute.Value, out DataType dataType);
                        return new CfgAttribute
                        {
                            Name = attribute.Attribute,
                            Value = attributeValue,
                            DataType = dataType,
                        };
                    }).ToArray(),
            });
        }

        public LightModel NewItem(LightType lightType, string objectId)
        {
            // New lights start without reset or start defaults.
            LightModel item = new(lightType, null, null)
            {
                Id = objectId,
            };
            _itemCollection.Add(item);
            return item;
        }

        public void DeleteItem(LightModel item)
        {
            _itemCollection.Remove(item);
        }

        internal void AddDmxGroup(DmxGroupModel group)
        {
            // Ignores null and groups already in the list, so repeated adds do not create
            // duplicates.
            if (group != null && !_itemCollection.Contains(group))
                _itemCollection.Add(group);
        }

        internal void RemoveDmxGroup(DmxGroupModel group)
        {
            // Clears the selection first when it is the removed group, so the selection never
            // points to an item that has left the list.
            if (ReferenceEquals(SelectedItem, group))
                SelectedItem = null;
            _itemCollection.Remove(group);
        }

        #endregion Methods
    }
}
