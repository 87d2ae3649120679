/*
 * Keeps the designer's device list and one shared list of all device channels in step with a
 * room's configuration. SetRoom builds device, node, fixture, Modbus and audio models and their
 * channels from the stored configuration, and SaveRoom writes them back. Channels are tied to
 * their device by reference, so the creation methods add a device or sub-item and then call
 * GenerateChannel for each channel that a profile or personality defines. Removal runs through
 * collection-changed handlers that track known items: whether an item leaves by Remove, Clear or
 * Reset, its selection is cleared and it is disposed, and removing a device also removes its
 * channels. Channel filter refreshes are held in RoomDirector deferrals or requested once after a
 * batch of additions.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Serilog;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Services;
using Calvavio.ErcDesigner.EditorDialogs;
using Calvavio.ErcPrimitives.Types;

namespace Calvavio.ErcDesigner.ViewModels;

/// <summary>
/// Exposes devices through a live-sorted view and all channels of every device through
/// ChannelCollection.
/// </summary>
public class DeviceViewModel : ResourceViewModelBase
{
  private string? _deviceFilesPath;
  private readonly PreferencesViewModel _preferences;
  private readonly ObservableCollection<DeviceModel> _itemCollection = new();
  private readonly ObservableCollection<DeviceChannelModel> _channelCollection = new();
  /// <summary>
  /// Records the channels seen through the channel collection's change events. A Reset event
  /// carries no OldItems, so this set is how the handler finds which channels left. It uses
  /// DeviceChannelModel's default equality.
  /// </summary>
  private readonly HashSet<DeviceChannelModel> _knownChannels = new();
  /// <summary>
  /// Plays the same role for devices, but compares by reference, so device models that compare
  /// equal are still tracked separately.
  /// </summary>
  private readonly HashSet<DeviceModel> _knownDevices = new(ReferenceEqualityComparer.Instance);

  public ObservableCollection<DeviceModel> ItemCollection => _itemCollection;

  /// <summary>
  /// Live-sorted view over ItemCollection; UpdateDeviceSorting sets its sort keys.
  /// </summary>
  public ListCollectionView SortedItems { get; }

  /// <summary>
  /// Stored in the preferences. A set takes effect on sorting through the preferences'
  /// PropertyChanged handler that the constructor wires up.
  /// </summary>
  public bool GroupTypes
  {
    get => _preferences.GroupDeviceTypes;
    set => _preferences.GroupDeviceTypes = value;
  }

  public ObservableCollection<DeviceChannelModel> ChannelCollection => _channelCollection;

  public override ResourceType ResourceType => ResourceType.Device;
  public override string ResourceCollectionName => "Devices";
  public string? DeviceFilesPath => _deviceFilesPath;
  /// <summary>
  /// Computed on each read; the device handler raises a change for it after every change to the
  /// device collection.
  /// </summary>
  public bool HasDmxDevices => _itemCollection.Any(device => device.DmxApplicable);

  public DeviceViewModel(PreferencesViewModel? preferences = null)
  {
    // When no preferences object is passed, a private instance is created.
    _preferences = preferences ?? new PreferencesViewModel();
    SortedItems = new ListCollectionView(_itemCollection)
    {
      IsLiveSorting = true
    };
    // Applies the initial sort before any preference change arrives.
    UpdateDeviceSorting();
    // Sorting is rebuilt only for the grouping preference; other preference changes are ignored.
    _preferences.PropertyChanged += (_, e) =>
    {
      if (e.PropertyName == nameof(PreferencesViewModel.GroupDeviceTypes))
      {
        UpdateDeviceSorting();
        NotifyPropertyChanged(nameof(GroupTypes));
      }
    };
    _itemCollection.CollectionChanged += (_, e) =>
    {
      // Counts only devices that are really gone, so a Move or Replace that leaves the same device
      // in the list is filtered out by the Contains check. On Reset, where OldItems is null, the
      // removed devices are those still in the known set but no longer in the collection.
      var removedItems = e.Action == NotifyCollectionChangedAction.Reset
        ? _knownDevices.Where(device => !_itemCollection.Contains(device)).ToArray()
        : e.OldItems?.Cast<DeviceModel>().Where(model => !_itemCollection.Contains(model)).ToArray()
          ?? Array.Empty<DeviceModel>();
      if (e.NewItems != null)
      {
        _knownDevices.UnionWith(e.NewItems.Cast<DeviceModel>());
      }

      if (e.Action == NotifyCollectionChangedAction.Reset)
      {
        // After a Reset the collection may already hold devices that NewItems does not list, so
        // the known set is refilled from the current contents.
        _knownDevices.UnionWith(_itemCollection);
      }

      // Held for the whole loop, so the channel removals below all run under one channel-filter
      // deferral.
      using var channelFilterDeferral = RoomDirector.Instance.DeferChannelFilterRefresh();
      foreach (var device in removedItems)
      {
        _knownDevices.Remove(device);
        if (SelectedItem == device)
        {
          SelectedItem = null;
        }

        // Each removal fires the channel handler, which clears the channel's object assignment and
        // disposes it. ToArray snapshots the matches because the collection changes during the
        // loop.
        foreach (var channelModel in _channelCollection.Where(channel => channel.Device == device).ToArray())
        {
          _channelCollection.Remove(channelModel);
        }
        // Disposed only after its channels, which still reference it, have been removed.
        device.Dispose();
      }
      NotifyPropertyChanged(nameof(HasDmxDevices));
    };
    _channelCollection.CollectionChanged += (_, e) =>
    {
      // Uses the same removed-item logic as the device handler, including the known-set difference
      // on Reset.
      var removedItems = e.Action == NotifyCollectionChangedAction.Reset
        ? _knownChannels.Where(channel => !_channelCollection.Contains(channel)).ToArray()
        : e.OldItems?.Cast<DeviceChannelModel>().Where(channel => !_channelCollection.Contains(channel)).ToArray()
          ?? Array.Empty<DeviceChannelModel>();
      if (e.NewItems != null)
      {
        _knownChannels.UnionWith(e.NewItems.Cast<DeviceChannelModel>());
      }

      if (e.Action == NotifyCollectionChangedAction.Reset)
      {
        _knownChannels.UnionWith(_channelCollection);
      }

      using var channelFilterDeferral = RoomDirector.Instance.DeferChannelFilterRefresh();
      foreach (var deviceChannelModel in removedItems)
      {
        _knownChannels.Remove(deviceChannelModel);
        // The finally block disposes the channel even if clearing its assignment or its device's
        // selection throws.
        try
        {
          deviceChannelModel.ClearObjectAssignment();
          // A removed channel must not stay selected on its device.
          if (deviceChannelModel.Device.SelectedChannel == deviceChannelModel)
          {
            deviceChannelModel.Device.SelectedChannel = null;
          }
        }
        finally
        {
          deviceChannelModel.Dispose();
        }
      }
    };
  }

  private void UpdateDeviceSorting()
  {
    // DeferRefresh turns clearing and re-adding the sort descriptions into a single re-sort
    // instead of one per change.
    using (SortedItems.DeferRefresh())
    {
      SortedItems.SortDescriptions.Clear();
      // With grouping on, devices sort by type first and by Id within each type; otherwise they
      // sort by Id only.
      if (GroupTypes)
      {
        SortedItems.SortDescriptions.Add(new SortDescription(nameof(DeviceModel.DeviceType), ListSortDirection.Ascending));
      }

      SortedItems.SortDescriptions.Add(new SortDescription(nameof(DeviceModel.Id), ListSortDirection.Ascending));
    }
  }

  /// <summary>
  /// Asks every device to refresh its hardware information; the collections are not changed.
  /// </summary>
  public void UpdateHardwareInfo()
  {
    foreach (var device in _itemCollection)
    {
      device.UpdateHardwareInfo();
    }
  }

  public override void SetRoom(RoomModel room)
  {
    // The deferral is held until the method returns, so loading many channels does not refresh the
    // filters for each one.
    using var channelFilterDeferral = RoomDirector.Instance.DeferChannelFilterRefresh();
    // CheckWebPlayerFiles reads this path with a null-forgiving operator, so it must be set before
    // any device is checked.
    _deviceFilesPath = Path.Combine(room.RoomPath, "DeviceFiles");
    foreach (var cfgDevice in room.ResourceConfiguration.Devices)
    {
      var device = new DeviceModel(
        cfgDevice.ProfileName, cfgDevice.Type, ChannelCollection, cfgDevice.AudioIsAsio)
      {
        Id = cfgDevice.Id,
        IpAddress = cfgDevice.IpAddress,
        Port = cfgDevice.Port,
        SerialPort = cfgDevice.SerialPort,
        CustomizableFilesDirName = cfgDevice.CustomizableFilesDirName,
        HardwareId = cfgDevice.HardwareId,
        HueApiKey = cfgDevice.HueApiKey,
        HueScenes = cfgDevice.HueScenes.Select(hs => new HueSceneModel
        {
          Id = hs.Id,
          Name = hs.Name
        }).ToArray()
      };
      // Channels are created against the new device and keep their saved Ids. GenerateChannel
      // therefore numbers later additions after the highest loaded Id.
      var channels = cfgDevice.Channels.Select(ch =>
      {
        var channel = new DeviceChannelModel(device, ch.Id, ch.Capabilities)
        {
          Address = ch.Address,
          ExternalObjectName = ch.ExternalObjectName,
          GroupName = ch.GroupName,
          ResourceType = ch.ResourceType,
          LightType = ch.LightType,
          ExternalObjectType = ch.ExternalObjectType,
          HueDeviceId = ch.HueDeviceId,
          HueDeviceType = ch.HueDeviceType,
          ControllerId = ch.ControllerId,
          VariantId = ch.VariantId
        };

        // Each channel gets its own audio configuration; when the saved channel has no output
        // settings, the list stays empty.
        var audioDto = new AudioPlayerConfigModel();
        foreach (var cfgAudioOutputSettings in ch.AudioOutputSettingsList)
        {
          var audioOutputSettingsModel = new AudioOutputSettings
          {
            AudioCardId = cfgAudioOutputSettings.AudioCardId
          };
          foreach (var audioOutput in cfgAudioOutputSettings.AudioOutputs)
          {
            audioOutputSettingsModel.AudioOutputs.Add(new AudioOutputRoutingModel
            {
              OutputNumber = audioOutput.OutputNumber,
              Mode = audioOutput.Mode
            });
          }

          audioDto.AudioOutputSettingsList.Add(audioOutputSettingsModel);
        }

        // Only audio-input smart-object channels keep input settings. For every other channel, the
        // saved record's input settings are set to null, so they never reach the model.
        if (ch.ResourceType == ResourceType.SmartObject && ch.ExternalObjectType == SmartObjectType.AudioInput)
        {
          if (ch.AudioInputSettings != null)
          {
            audioDto.AudioInputSettings = new AudioInputSettings { AudioInputDeviceId = ch.AudioInputSettings.AudioInputDeviceId };
          }
        }
        else
        {
          ch.AudioInputSettings = null;
        }

        channel.AudioPlayerConfig = audioDto;

        // A non-empty input device id is also listed in the channel's AudioInputDevices; a null or
        // empty id adds nothing.
        var inputDeviceId = audioDto.AudioInputSettings?.AudioInputDeviceId;
        if (!string.IsNullOrEmpty(inputDeviceId))
        {
          channel.AudioInputDevices.Add(inputDeviceId);
        }

        return channel;
      }).ToArray();
      // Channels enter the shared collection before the device itself is added near the end of the
      // loop; the channel handler records them as known.
      ObservableCollectionHelper.AddRange(ChannelCollection, channels);
      var nodes = cfgDevice.Nodes.Select(nd => new DeviceNodeModel(nd.ProfileName, nd.NodeType)
      {
        NodeName = nd.Name,
        NodeId = nd.NodeId
      }).ToArray();
      ObservableCollectionHelper.AddRange(device.NodeList, nodes);
      var fixtures = cfgDevice.Fixtures.Select(fx =>
      {
        // Loaded fixtures have no personality object. Each definition goes through Copy(), a null
        // list becomes empty, and ChannelSpan is recomputed from the definitions.
        var fixture = new DmxFixtureModel(fx.TypeLabel, null)
        {
          Name = fx.Name,
          DmxChannel = fx.DmxChannel,
          Channels = fx.Channels?.Select(c => c.Copy()).ToArray() ?? Array.Empty<CfgDmxChannelDefinition>(),
          ChannelSpan = DmxChannelLayout.Span(fx.Channels ?? Array.Empty<CfgDmxChannelDefinition>())
        };
        return fixture;
      }).ToArray();
      ObservableCollectionHelper.AddRange(device.FixtureList, fixtures);
      // The overlap check runs once all fixtures of this device are in place.
      device.CheckForOverlaps(silent: false);
      // Each Modbus device is linked to the profile of the same name in the Modbus profile list;
      // FirstOrDefault passes null when no profile has that name.
      var modbusDevices = cfgDevice.ModbusDevices.Select(modbusDevice => new ModbusDeviceModel(modbusDevice.ProfileName,
          RoomDirector.Instance.ModbusProfileViewModel.ItemCollection.FirstOrDefault(p => p.Name == modbusDevice.ProfileName))
        {
          Name = modbusDevice.Name,
          UnitId = modbusDevice.UnitId
        })
        .ToArray();
      ObservableCollectionHelper.AddRange(device.ModbusDeviceList, modbusDevices);
      var audioSettings = cfgDevice.AudioCards.Select(a => new AudioSettingsModel
      {
        AudioCardId = a.AudioCardId,
        Enabled = a.Enabled,
        MasterVolume = a.MasterVolume,
        AudioOutputCount = a.AudioOutputCount
      }).ToArray();
      ObservableCollectionHelper.AddRange(device.AudioSettingsList, audioSettings);
      // The device is added only after all its children are loaded. Its hardware info, audio
      // settings and web-player files are then refreshed.
      _itemCollection.Add(device);
      device.UpdateHardwareInfo();
      device.UpdateAudioSettings();

      CheckWebPlayerFiles(device);
    }
  }

  private void CheckWebPlayerFiles(DeviceModel device)
  {
    // Only HueGroup and WebPlayer devices have their files checked in the room's DeviceFiles
    // folder; other types are skipped.
    if (device.DeviceType is DeviceType.HueGroup or DeviceType.WebPlayer)
    {
      device.CheckWebPlayerFiles(_deviceFilesPath!);
    }
  }

  public override void CloseRoom()
  {
    using var channelFilterDeferral = RoomDirector.Instance.DeferChannelFilterRefresh();
    // Devices are cleared first, so the device handler removes each device's channels. The channel
    // Clear then raises a Reset, and the known-set difference in the channel handler disposes any
    // channels still left.
    _itemCollection.ClearOneByOne();
    _channelCollection.Clear();
  }

  public override void SaveRoom(RoomModel room)
  {
    // Rebuilds the whole device list from the models and replaces the room's Devices array at the
    // end; nothing is merged with the previous contents.
    var devices = new List<CfgDevice>();
    foreach (var device in _itemCollection)
    {
      var cfgDevice = new CfgDevice
      {
        Id = device.Id,
        ProfileName = device.ProfileName,
        Type = device.DeviceType,
        IpAddress = device.IpAddress,
        Port = device.Port,
        SerialPort = device.SerialPort,
        CustomizableFilesDirName = device.CustomizableFilesDirName,
        HardwareId = device.HardwareId,
        HueApiKey = device.HueApiKey,
        AudioIsAsio = device.IsAsioAudio,
        HueScenes = device.HueScenes.Select(hs => new CfgHueScene
        {
          Id = hs.Id,
          Name = hs.Name
        }).ToArray(),
        AudioCards = device.AudioSettingsList.Select(a => new CfgAudioCardSettings
        {
          AudioCardId = a.AudioCardId,
          Enabled = a.Enabled,
          MasterVolume = a.MasterVolume,
          AudioOutputCount = a.AudioOutputCount
        }).ToArray(),
        Nodes = device.NodeList.Select(nd => new CfgDeviceNode
        {
          Name = nd.NodeName,
          NodeType = nd.NodeType,
          ProfileName = nd.ProfileName,
          NodeId = nd.NodeId
        }).ToArray(),
        Fixtures = device.FixtureList.Select(nd => new CfgDmxFixture
        {
          Name = nd.Name,
          TypeLabel = nd.TypeLabel,
          Channels = nd.Channels.Select(c => c.Copy()).ToArray(),
          DmxChannel = nd.DmxChannel
        }).ToArray(),
        ModbusDevices = device.ModbusDeviceList.Select(modbusDevice => new CfgModbusDevice
        {
          Name = modbusDevice.Name,
          ProfileName = modbusDevice.ProfileName,
          UnitId = modbusDevice.UnitId
        }).ToArray(),
        Channels = ChannelCollection.Where(cc => cc.Device == device).Select(ch =>
        {
          // A device's channels are picked out of the shared collection by device reference, in
          // collection order.
          var cfgDeviceChannel = new CfgDeviceChannel
          {
            Id = ch.Id,
            Address = ch.Address,
            ExternalObjectName = ch.ExternalObjectName,
            ResourceType = ch.ResourceType,
            GroupName = ch.GroupName,
            ControllerId = ch.ControllerId,
            VariantId = ch.VariantId,
            Capabilities = ch.Capabilities.ToArray(),
            LightType = ch.LightType,
            ExternalObjectType = ch.ExternalObjectType,
            HueDeviceId = ch.HueDeviceId,
            HueDeviceType = ch.HueDeviceType
          };
          // When a channel has no audio configuration, both audio fields are saved as null.
          cfgDeviceChannel.AudioOutputSettingsList = ch.AudioPlayerConfig?.ToOutputConfiguration();
          cfgDeviceChannel.AudioInputSettings = ch.AudioPlayerConfig?.AudioInputSettings == null
            ? null
            : new CfgAudioInputSettings { AudioInputDeviceId = ch.AudioPlayerConfig.AudioInputSettings.AudioInputDeviceId };
          return cfgDeviceChannel;
        }).ToArray()
      };
      devices.Add(cfgDevice);
    }

    room.ResourceConfiguration.Devices = devices.ToArray();
  }

  public DeviceModel NewDevice(string profileName, string objectId)
  {
    // An unknown profile name is logged and yields null without creating anything.
    var deviceProfile = ProfileManager.Instance.GetDeviceProfile(profileName);
    if (deviceProfile == null)
    {
      Log.Error("Device Profile not found. Profile: {Profile}", profileName);
      return null;
    }

    bool isAsioAudio = false;
    // Audio gateways ask for ASIO mode in a modal dialog owned by the main window. IsAsio is read
    // after the dialog closes; ShowDialog's result is not checked.
    if (deviceProfile.DeviceType == DeviceType.AudioGateway)
    {
      var chooseAudioMode = new ChooseAudioModeDialog { Owner = Application.Current.MainWindow };
      chooseAudioMode.ShowDialog();
      isAsioAudio = chooseAudioMode.IsAsio;
    }
    var deviceModel = new DeviceModel(deviceProfile.ProfileName, deviceProfile.DeviceType, _channelCollection, isAsioAudio)
    {
      Id = objectId,
      HardwareAssigned = false
    };
    // The device is added before its channels. GenerateChannel numbers channels per device, so
    // this new device's channels get Ids 1, 2, 3 and so on in profile order.
    _itemCollection.Add(deviceModel);
    foreach (var channel in deviceProfile.Channels)
    {
      var generateChannel = GenerateChannel(deviceModel, channel.GroupName, channel.ExternalObjectName, channel.Address, channel.Capabilities);
      // Only smart-object-capable channels whose profile gives an object type get
      // ExternalObjectType set; the others keep their default.
      if (channel.Capabilities.Contains(ResourceType.SmartObject))
      {
        if (channel.ObjectType != null)
        {
          generateChannel.ExternalObjectType = channel.ObjectType.Value;
        }
      }
    }

    // Filters are updated once, after all channels exist.
    RoomDirector.Instance.UpdateChannelFilters();

    // Relies on the files path that SetRoom sets.
    CheckWebPlayerFiles(deviceModel);

    return deviceModel;
  }

  public DeviceNodeModel NewDeviceNode(DeviceModel deviceModel, string profileName, string nodeName)
  {
    var deviceNodeProfile = ProfileManager.Instance.GetDeviceNodeProfile(profileName);
    if (deviceNodeProfile == null)
    {
      Log.Error("Node Profile not found. Profile: {Profile}", profileName);
      return null;
    }

    var deviceNodeModel = new DeviceNodeModel(deviceNodeProfile.ProfileName, deviceNodeProfile.DeviceNodeType)
    {
      NodeName = nodeName
    };
    // Base node channels carry controller and variant Id 0; controller channels added below carry
    // the chosen controller's and variant's Ids.
    var channelsToGenerate = deviceNodeProfile.Channels.Select(channel => (channel, ControllerId: 0, VariantId: 0)).ToList();
    // When the profile has controllers, the user picks which to include, with the first
    // preselected. For each picked controller, its own channels are added, plus the channels of
    // its selected variant if one is selected.
    if (deviceNodeProfile.Controllers.Count > 0)
    {
      var selectionViewModel = new ChooseMultiPodControllerViewModel();
      selectionViewModel.SetControllers(deviceNodeProfile.Controllers);
      var first = selectionViewModel.DeviceNodeControllers.FirstOrDefault();
      if (first != null)
      {
        first.IsSelected = true;
      }

      var dialog = new ChooseMultiPodControllerDialog(selectionViewModel)
      {
        Owner = Application.Current.MainWindow
      };
      dialog.ShowDialog();
      var selectedControllers = selectionViewModel.SelectedControllers.ToArray();
      if (selectedControllers.Length != 0)
      {
        foreach (var selectedController in selectedControllers)
        {
          channelsToGenerate.AddRange(selectedController.Controller.Channels.Select(channel =>
            (channel, selectedController.ControllerId, selectedController.VariantId)));
          if (selectedController.SelectedVariant != null)
          {
            channelsToGenerate.AddRange(selectedController.SelectedVariant.Channels.Select(channel =>
              (channel, selectedController.ControllerId, selectedController.VariantId)));
          }
        }
      }
    }

    // All node channels use the node name as their group and get consecutive per-device Ids from
    // GenerateChannel.
    foreach (var (channel, controllerId, variantId) in channelsToGenerate)
    {
      var generateChannel = GenerateChannel(
        deviceModel, nodeName, channel.ExternalObjectName, channel.Address, channel.Capabilities, controllerId, variantId);
      if (channel.Capabilities.Contains(ResourceType.SmartObject))
      {
        if (channel.ObjectType != null)
        {
          generateChannel.ExternalObjectType = channel.ObjectType.Value;
        }
      }
    }

    // The node is attached to the device only after its channels exist.
    deviceModel.NodeList.Add(deviceNodeModel);
    RoomDirector.Instance.UpdateChannelFilters();
    return deviceNodeModel;
  }

  public void NewDmxFixture(DeviceModel deviceModel, DmxPersonality dmxPersonality, string fixtureName, int dmxChannel)
  {
    CfgDmxChannelDefinition[] definitions = dmxPersonality.GetChannels();
    DmxChannelLayout.Validate(definitions);
    // A fixture needs at least one definition and must fit in channels 1 to 512. Example: a start
    // of 510 with a span of 4 ends at 513 and is rejected, while a start of 509 ends at 512 and
    // passes.
    if (definitions.Length == 0 || dmxChannel < 1 || dmxChannel + DmxChannelLayout.Span(definitions) - 1 > 512)
    {
      throw new InvalidOperationException("The fixture must fit within DMX channels 1-512.");
    }
    // Names are compared case-insensitively, so "Spot" and "spot" clash.
    if (deviceModel.FixtureList.Any(f => string.Equals(f.Name, fixtureName, StringComparison.OrdinalIgnoreCase)))
    {
      throw new InvalidOperationException("The fixture name already exists.");
    }
    // Two ranges overlap when each starts no later than the other ends. Example: an existing
    // fixture at 10 with span 3 covers 10 to 12. A new one at 12 with span 2 covers 12 to 13;
    // since 12 <= 12 and 13 >= 10, it is rejected.
    if (deviceModel.FixtureList.Any(f => dmxChannel <= f.DmxChannel + f.ChannelSpan - 1 &&
      dmxChannel + DmxChannelLayout.Span(definitions) - 1 >= f.DmxChannel))
    {
      throw new InvalidOperationException("These DMX channels are already in use.");
    }
    // ChannelSpan here is taken from the personality, while the checks above used the span
    // computed from the definitions.
    var dmxFixtureModel = new DmxFixtureModel(dmxPersonality.Name, dmxPersonality)
    {
      Name = fixtureName,
      DmxChannel = dmxChannel,
      ChannelSpan = dmxPersonality.ChannelSpan
    };
    deviceModel.FixtureList.Add(dmxFixtureModel);
    // Creates one channel per fixture definition, grouped under the fixture name with address 0,
    // with resource and light type taken from the definition.
    foreach (var definition in dmxFixtureModel.Channels)
    {
      var generateChannel = GenerateChannel(deviceModel, fixtureName, definition.Name, 0, new[] { definition.ResourceType });
      generateChannel.ResourceType = definition.ResourceType;
      generateChannel.LightType = definition.LightType;
    }
  }

  public void UpdateDmxFixture(DeviceModel device, DmxFixtureModel fixture, EditDmxFixtureViewModel draft)
  {
    if (!draft.TryValidate(out var message))
    {
      throw new InvalidOperationException(message);
    }

    // Captured before the fixture changes. A fixture whose label equals its only channel's type
    // name has its label kept in step below.
    bool singleChannelFixture = fixture.Channels.Length == 1 && fixture.TypeLabel == fixture.Channels[0].TypeName;
    // The fixture's existing channels are found by matching the old fixture name against the group
    // name, before the rename.
    var oldChannels = ChannelCollection.Where(c => c.Device == device && c.GroupName == fixture.Name).ToArray();
    var retained = new HashSet<DeviceChannelModel>();
    foreach (var definition in draft.ChannelEditor.Entries)
    {
      var original = draft.ChannelEditor.OriginalName(definition);
      // A draft entry that existed before reuses its channel, matched by its original name, so the
      // channel Id and object assignment survive; new entries get a freshly generated channel.
      var channel = original == null ? null : oldChannels.FirstOrDefault(c => c.ExternalObjectName == original);
      channel ??= GenerateChannel(device, draft.FixtureName, definition.Name, 0, new[] { definition.ResourceType });
      channel.GroupName = draft.FixtureName;
      channel.ExternalObjectName = definition.Name;
      channel.ResourceType = definition.ResourceType;
      channel.LightType = definition.LightType;
      retained.Add(channel);
    }

    // Channels claimed by no draft entry are removed; the channel handler clears their assignments
    // and disposes them.
    foreach (var removed in oldChannels.Where(c => !retained.Contains(c)))
    {
      ChannelCollection.Remove(removed);
    }

    fixture.Name = draft.FixtureName;
    fixture.DmxChannel = draft.DmxChannel;
    fixture.Channels = draft.ChannelEditor.Entries.Select(e => e.Copy()).ToArray();
    fixture.ChannelSpan = DmxChannelLayout.Span(fixture.Channels);
    // Example: a single-channel fixture labelled with its channel's type that gains a second
    // channel becomes "Custom"; if it still has one channel, the label follows that channel's
    // type.
    if (singleChannelFixture)
    {
      fixture.TypeLabel = fixture.Channels.Length == 1 ? fixture.Channels[0].TypeName : "Custom";
    }
    device.RefreshChannelFilter();
    device.CheckForOverlaps(silent: false);
  }

  public ModbusDeviceModel NewModbusDevice(DeviceModel gateway, ModbusProfile profile, string deviceName, int unitId)
  {
    // A null gateway also fails this test, because gateway?.DeviceType is then null. Any
    // non-gateway device or a missing profile yields null.
    if (gateway?.DeviceType != DeviceType.ModbusTcpGateway || profile == null)
    {
      return null;
    }

    var modbusDevice = new ModbusDeviceModel(profile.Name, profile)
    {
      Name = deviceName,
      UnitId = unitId
    };
    gateway.ModbusDeviceList.Add(modbusDevice);
    foreach (var channel in profile.Channels)
    {
      // Modbus channels are grouped under the device name, have an empty external object name, and
      // take their address from the profile.
      GenerateChannel(gateway, deviceName, string.Empty, channel.ChannelAddress, new[] { channel.ResourceType });
    }

    RoomDirector.Instance.UpdateChannelFilters();
    return modbusDevice;
  }

  public DeviceChannelModel GenerateChannel(DeviceModel deviceModel, string groupName,
    string externalObjectName, int channelAddress, ResourceType[] capabilities, int controllerId = 0, int variantId = 0)
  {
    // Ids are per device: one more than the device's highest Id, or 1 if it has none. Example:
    // existing Ids 1, 2 and 5 give 6, so gaps are not refilled.
    int channelId = 1;
    var ids = _channelCollection.Where(c => c.Device == deviceModel).Select(c => c.Id);
    if (ids.Any())
    {
      channelId = ids.Max() + 1;
    }

    // ResourceType starts as the first capability, or the enum default when capabilities is empty.
    var deviceChannelModel = new DeviceChannelModel(deviceModel, channelId, capabilities)
    {
      GroupName = groupName,
      ExternalObjectName = externalObjectName,
      Address = channelAddress,
      ResourceType = capabilities.FirstOrDefault(),
      ControllerId = controllerId,
      VariantId = variantId
    };
    // Adding fires the channel handler, which records the channel as known.
    _channelCollection.Add(deviceChannelModel);
    return deviceChannelModel;
  }

  public void DeleteItem(DeviceModel device)
  {
    using var channelFilterDeferral = RoomDirector.Instance.DeferChannelFilterRefresh();
    // Assignments are cleared and the channels removed before the device. When the device is then
    // removed, the device handler finds none of its channels left, clears the selection if needed
    // and disposes the device.
    foreach (var deviceChannelModel in _channelCollection.Where(c => c.Device == device).ToArray())
    {
      deviceChannelModel.ClearObjectAssignment();
      ChannelCollection.Remove(deviceChannelModel);
    }

    _itemCollection.Remove(device);
    RoomDirector.Instance.UpdateChannelFilters();
  }

  public bool ContainsObject(string objectId, List<string> referenceInfoList)
  {
    return false;
  }

  public void RefreshObjectFilters()
  {
    // Asks every channel in the shared collection to refresh its filter.
    foreach (var channel in ChannelCollection)
    {
      channel.RefreshFilter();
    }
  }

  /// <summary>
  /// Channels assigned to the old object Id are re-pointed to the new one; other channels are
  /// untouched.
  /// </summary>
  public void RenameObject(string oldObjectId, string newObjectId)
  {
    foreach (var channelModel in ChannelCollection)
    {
      if (channelModel.AssignedObjectId == oldObjectId)
      {
        channelModel.AssignedObjectId = newObjectId;
      }
    }
  }

  /// <summary>
  /// Channels assigned to the deleted object lose the assignment but stay in the collection.
  /// </summary>
  public void DeleteObject(string objectId)
  {
    foreach (var channelModel in _channelCollection.Where(c => c.AssignedObjectId == objectId))
    {
      channelModel.ClearObjectAssignment();
    }
  }
}
