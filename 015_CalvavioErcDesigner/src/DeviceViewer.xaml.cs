/*
 * Code-behind for the device editor: a device list, a channel grid, and buttons that manage nodes,
 * DMX fixtures, Modbus sub-devices, hardware assignment and audio settings for the selected
 * device. The channel grid is fed by a DeviceChannelDisplayView built for the DeviceViewModel of
 * the DataContext when that is a RoomDirector. It is rebuilt whenever that owner changes and
 * disposed on unload. Around each grid reload, the selected device and channel are captured and
 * later re-selected through a single deferred dispatcher operation. Most button handlers act on
 * deviceListView.SelectedItem, show a modal dialog owned by the main window, and apply the result
 * through RoomDirector.Instance.DeviceViewModel or ConnectionService.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.EditorDialogs;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.Types;
using Calvavio.ErcDesigner.ViewModels;
using Calvavio.ErcLanguage;
using Calvavio.ErcPrimitives.Types;
using System;
using System.IO;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Telerik.Windows.Controls;

namespace Calvavio.ErcDesigner
{
  /// <summary>
  /// Content viewer for Devices
  /// </summary>
  public partial class DeviceViewer
  {
    /// <summary>
    /// Display currently bound to channelGridView. It is created in AttachChannelDisplay and
    /// disposed in DetachChannelDisplay.
    /// </summary>
    private DeviceChannelDisplayView? _channelDisplay;
    /// <summary>
    /// DeviceViewModel the current display was built for. It is compared by reference so that a
    /// repeated Loaded or DataContextChanged with the same owner does not rebuild the display.
    /// </summary>
    private DeviceViewModel? _channelOwner;
    /// <summary>
    /// Restore queued by ChannelGridView_DataLoaded. While it is non-null, further DataLoaded
    /// events queue nothing. Detaching aborts it so it cannot run against an unbound grid.
    /// </summary>
    private DispatcherOperation? _restoreChannelOperation;
    /// <summary>
    /// Device that was selected when the grid began reloading. The restore only uses
    /// _restoreChannel if this is still the selected device.
    /// </summary>
    private DeviceModel? _restoreDevice;
    private DeviceChannelModel? _restoreChannel;
    /// <summary>
    /// True from the snapshot until the deferred restore finishes. While it is set,
    /// ChannelGridView_SelectionChanged ignores grid selection changes, so a transient selection
    /// during the reload cannot overwrite model.SelectedChannel.
    /// </summary>
    private bool _restoringChannels;

    /// <summary>
    /// Loaded attaches the display and Unloaded tears it down. A DataContext change only
    /// re-attaches once the control is loaded, because before that the Loaded handler will do it.
    /// </summary>
    public DeviceViewer()
    {
      InitializeComponent();
      Loaded += (_, _) => AttachChannelDisplay();
      Unloaded += (_, _) => DetachChannelDisplay();
      DataContextChanged += (_, _) =>
      {
        if (IsLoaded)
        {
          AttachChannelDisplay();
        }
      };
    }

    /// <summary>
    /// Reads the owner from the DataContext and returns early if it is the same instance already
    /// attached. Otherwise the old display is torn down first. A DataContext that is not a
    /// RoomDirector gives a null owner, which leaves the grid unbound.
    /// </summary>
    private void AttachChannelDisplay()
    {
      DeviceViewModel? owner = (DataContext as RoomDirector)?.DeviceViewModel;
      if (ReferenceEquals(owner, _channelOwner))
      {
        return;
      }

      // Runs before the new display is created, so the previous display's Refreshing handler is
      // removed and that display is disposed rather than left alive alongside the new one.
      DetachChannelDisplay();
      if (owner is null)
      {
        return;
      }

      _channelOwner = owner;
      _channelDisplay = new DeviceChannelDisplayView(owner);
      // The subscription is made before ItemsSource is set, so the first reload of the bound
      // collection already takes a selection snapshot.
      _channelDisplay.Refreshing += ChannelDisplay_Refreshing;
      channelGridView.ItemsSource = _channelDisplay.Channels;
      SelectFirstChannel();
    }

    /// <summary>
    /// Tolerates null fields, so it can run when nothing is attached. The queued restore is aborted
    /// first, and the grid is unbound before the display is disposed, so the grid never holds a
    /// disposed collection. All restore state is reset at the end.
    /// </summary>
    private void DetachChannelDisplay()
    {
      _restoreChannelOperation?.Abort();
      _restoreChannelOperation = null;
      channelGridView.ItemsSource = null;
      if (_channelDisplay is not null)
      {
        _channelDisplay.Refreshing -= ChannelDisplay_Refreshing;
      }

      _channelDisplay?.Dispose();
      _channelDisplay = null;
      _channelOwner = null;
      _restoreDevice = null;
      _restoreChannel = null;
      _restoringChannels = false;
    }

    /// <summary>
    /// Captures the selected device from the owner and that device's selected channel, then enters
    /// restore mode. Also called directly from ChannelGridView_DataLoaded when no Refreshing event
    /// preceded the load.
    /// </summary>
    private void ChannelDisplay_Refreshing(object? sender, EventArgs e)
    {
      _restoreDevice = _channelOwner?.SelectedItem as DeviceModel;
      _restoreChannel = _restoreDevice?.SelectedChannel;
      _restoringChannels = true;
    }

    /// <summary>
    /// A chosen discovered box supplies the profile and gets its BoxId stored as HardwareId.
    /// Otherwise the profile comes from the dialog's catalog item. Creation names are remembered
    /// under "Device:" plus the device type. The dialog view model is disposed when the method
    /// ends.
    /// </summary>
    private void BtnNew_Click(object sender, RoutedEventArgs e)
    {
      using var vm = new CreateDeviceViewModel();
      var dlg = new CreateDeviceDialog(vm);
      dlg.Owner = Application.Current.MainWindow;

      if (dlg.ShowDialog() == true)
      {
        if (vm.SelectedHardware != null)
        {
          var deviceModel = RoomDirector.Instance.DeviceViewModel.NewDevice(vm.SelectedHardware!.ProfileName, vm.ObjectId);
          if (deviceModel is not null)
          {
            RoomDirector.Instance.CreationNames.Remember($"Device:{deviceModel.DeviceType}", deviceModel.Id);
            deviceModel.HardwareId = vm.SelectedHardware!.BoxId;
            deviceListView.SelectedItem = deviceModel;
          }
        }
        else
        {
          var deviceModel = RoomDirector.Instance.DeviceViewModel.NewDevice(vm.SelectedItem?.Item.ProfileName, vm.ObjectId);
          if (deviceModel is not null)
          {
            RoomDirector.Instance.CreationNames.Remember($"Device:{deviceModel.DeviceType}", deviceModel.Id);
          }

          // In this branch, the selection is set even when NewDevice returned null.
          deviceListView.SelectedItem = deviceModel;
        }

        deviceListView.ScrollIntoView(deviceListView.SelectedItem);
      }
    }

    /// <summary>
    /// Deletion happens only if RoomDirector allows it for this id. References to the object are
    /// removed before the device itself is deleted.
    /// </summary>
    private void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
      if (deviceListView.SelectedItem is not null)
      {
        var deviceModel = deviceListView.SelectedItem as DeviceModel;
        if (RoomDirector.Instance.IsObjectAllowedToDelete(deviceModel!.Id))
        {
          RoomDirector.Instance.DeleteObjectReferences(deviceModel.Id);
          RoomDirector.Instance.DeviceViewModel.DeleteItem(deviceModel);
        }
      }
    }

    private void RenameObjectIdButton_Click(object sender, RoutedEventArgs e)
    {
      RoomDirector.Instance.RenameObject(deviceListView.SelectedItem as ObjectModel);
    }

    /// <summary>
    /// Only devices with ExternalObjectApplicable get a channel. The channel is generated with an
    /// empty first string, a zero number and the single resource type picked in the dialog. Only
    /// the SmartObject and Light types then get their type-specific field set. The device's audio
    /// settings and filters are refreshed afterwards.
    /// </summary>
    private void BtnNewChannel_Click(object sender, RoutedEventArgs e)
    {
      if (deviceListView.SelectedItem is not null)
      {
        var deviceModel = deviceListView.SelectedItem as DeviceModel;
        if (deviceModel!.ExternalObjectApplicable)
        {
          // The device's existing channels are handed to the dialog's view model.
          var channels = deviceModel.Channels.Cast<DeviceChannelModel>().ToArray();
          var channelVm = new CreateExternalChannelViewModel(deviceModel!.DeviceType, channels);
          var channelDlg = new CreateExternalChannelDialog(channelVm);
          channelDlg.Owner = Application.Current.MainWindow;

          if (channelDlg.ShowDialog() == true)
          {
            var channel = RoomDirector.Instance.DeviceViewModel.GenerateChannel(deviceModel!, string.Empty, channelVm.ChannelName, 0, new ResourceType[] { channelVm.SelectedResourceType });
            switch (channelVm.SelectedResourceType)
            {
              case ResourceType.SmartObject:
                channel.ExternalObjectType = (SmartObjectType)channelVm.SelectedItem!.Item;
                break;

              case ResourceType.Light:
                channel.LightType = (LightType)channelVm.SelectedItem!.Item;
                break;
            }

            channelVm.RememberCreatedChannelName(channel.ExternalObjectName);
            deviceModel.UpdateAudioSettings();
            deviceModel.UpdateFilters();
          }
        }
      }
    }

    /// <summary>
    /// The object assignment is cleared before the channel is removed from the shared
    /// ChannelCollection.
    /// </summary>
    private void BtnDeleteChannel_Click(object sender, RoutedEventArgs e)
    {
      if (deviceListView.SelectedItem is not null)
      {
        var deviceModel = deviceListView.SelectedItem as DeviceModel;
        if (deviceModel?.SelectedChannel is not null)
        {
          deviceModel!.SelectedChannel?.ClearObjectAssignment();
          RoomDirector.Instance.DeviceViewModel.ChannelCollection.Remove(deviceModel.SelectedChannel);
        }
      }
    }

    /// <summary>
    /// When the control becomes visible with devices listed but none selected, the first device is
    /// selected and a channel is chosen for it.
    /// </summary>
    public void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      if (IsVisible && deviceListView.Items.Count > 0 && deviceListView.SelectedItem is null)
      {
        deviceListView.SelectedIndex = 0;
        SelectFirstChannel();
      }
    }

    /// <summary>
    /// Ignores loads for a grid that is not bound to the current display. Only one deferred restore
    /// is queued at a time. It runs at Loaded priority, after the grid has processed its new items.
    /// </summary>
    private void ChannelGridView_DataLoaded(object sender, EventArgs e)
    {
      if (_channelDisplay is null || !ReferenceEquals(channelGridView.ItemsSource, _channelDisplay.Channels))
      {
        return;
      }

      // Covers reloads that raised no Refreshing event, so the restore still has a device and
      // channel to aim for.
      if (!_restoringChannels)
      {
        ChannelDisplay_Refreshing(this, EventArgs.Empty);
      }

      if (_restoreChannelOperation is not null)
      {
        return;
      }

      _restoreChannelOperation = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
      {
        // The field is cleared first, so a DataLoaded raised during SelectFirstChannel can queue a
        // new restore.
        _restoreChannelOperation = null;
        try
        {
          SelectFirstChannel();
        }
        finally
        {
          // Placed in finally so that restore mode ends even if SelectFirstChannel throws;
          // otherwise grid selection changes would be ignored from then on.
          _restoringChannels = false;
          _restoreDevice = null;
          _restoreChannel = null;
        }
      });
    }

    /// <summary>
    /// During a restore of the same device, the preferred channel is the snapshot; otherwise it is
    /// the model's own SelectedChannel. The preferred channel is used only if it is still among the
    /// grid items; otherwise the first grid channel of this device is taken. Example: channel c3 of
    /// device A vanished in the reload, so the first channel whose Device is A is chosen. If A has
    /// none, both selections become null.
    /// </summary>
    private void SelectFirstChannel()
    {
      if (_channelDisplay is null || !ReferenceEquals(channelGridView.ItemsSource, _channelDisplay.Channels)
        || deviceListView.SelectedItem is not DeviceModel model)
      {
        return;
      }

      var preferred = _restoringChannels && ReferenceEquals(model, _restoreDevice) ? _restoreChannel : model.SelectedChannel;
      var channel = preferred is not null && channelGridView.Items.Contains(preferred)
        ? preferred
        : channelGridView.Items.OfType<DeviceChannelModel>().FirstOrDefault(channel => channel.Device == model);

      // A preferred channel that belongs to another device leaves both selections unchanged.
      if (channel is not null && !ReferenceEquals(channel.Device, model))
      {
        return;
      }

      // The setter is skipped when the reference already matches.
      if (!ReferenceEquals(model.SelectedChannel, channel))
      {
        model.SelectedChannel = channel;
      }

      // SetCurrentValue changes the value without replacing any binding on SelectedItem with a
      // local value.
      channelGridView.SetCurrentValue(DataControl.SelectedItemProperty, channel);
    }

    /// <summary>
    /// Copies a user's grid selection to the device only outside restore mode, only for a channel
    /// of the selected device, and only when it differs from the current one.
    /// </summary>
    private void ChannelGridView_SelectionChanged(object sender, SelectionChangeEventArgs e)
    {
      if (_restoringChannels || deviceListView.SelectedItem is not DeviceModel model
        || channelGridView.SelectedItem is not DeviceChannelModel channel || !ReferenceEquals(channel.Device, model)
        || ReferenceEquals(model.SelectedChannel, channel))
      {
        return;
      }

      model.SelectedChannel = channel;
    }

    /// <summary>
    /// NotDiscovered shows a prompt and Discovered sends the identify request. Any other discovery
    /// state does nothing.
    /// </summary>
    private async void IdentifyBoxButton_Click(object sender, RoutedEventArgs e)
    {
      if (deviceListView.SelectedItem is not null)
      {
        var deviceModel = deviceListView.SelectedItem as DeviceModel;

        if (deviceModel!.BoxDiscoveryState == DiscoveryState.NotDiscovered)
        {
          RadMessageBox.Show("It seems the box is not connected, please first connect the box", MessageBoxButton.OK, false);
        }
        else if (deviceModel!.BoxDiscoveryState == DiscoveryState.Discovered)
        {
          await ConnectionService.Instance.IdentifyDeviceAsync(deviceModel.HardwareId);
        }
      }
    }

    /// <summary>
    /// Runs without a selected device and passes no device to the reset.
    /// </summary>
    private async void ResetIdentifyBoxButton_Click(object sender, RoutedEventArgs e)
    {
      await ConnectionService.Instance.ResetIdentifyDeviceAsync();
    }

    /// <summary>
    /// Requires hardware info and CanSetFixedIpAddress. The dialog is pre-filled with the current
    /// IP, and the address is sent only when the dialog returns true.
    /// </summary>
    private async void SetFixedIpAddressButton_Click(object sender, RoutedEventArgs e)
    {
      var deviceModel = deviceListView.SelectedItem as DeviceModel;
      if (deviceModel?.HardwareInfo == null || !deviceModel.CanSetFixedIpAddress)
      {
        return;
      }

      var vm = new SetFixedIpAddressViewModel
      {
        IpAddress = deviceModel.HardwareInfo.Ip
      };
      var dlg = new SetFixedIpAddressDialog(vm)
      {
        Owner = Application.Current.MainWindow
      };

      if (dlg.ShowDialog() == true)
      {
        await ConnectionService.Instance.SetFixedIpAddressAsync(deviceModel.HardwareId, vm.IpAddress);
      }
    }

    /// <summary>
    /// Needs a selected node. Unlike the box identify handler, every state other than NotDiscovered
    /// sends the request.
    /// </summary>
    private async void IdentifyNodeButton_Click(object sender, RoutedEventArgs e)
    {
      if (deviceListView.SelectedItem is not null)
      {
        var deviceModel = deviceListView.SelectedItem as DeviceModel;
        var nodeModel = deviceModel!.SelectedNode;
        if (nodeModel is not null)
        {
          if (deviceModel!.BoxDiscoveryState == DiscoveryState.NotDiscovered)
          {
            RadMessageBox.Show("It seems the box is not connected, please first connect the box", MessageBoxButton.OK, false);
          }
          else
          {
            await ConnectionService.Instance.IdentifyNodeAsync(deviceModel.HardwareId, nodeModel.NodeId);
          }
        }
      }
    }

    private async void ResetIdentifyNodeButton_Click(object sender, RoutedEventArgs e)
    {
      if (deviceListView.SelectedItem is not null)
      {
        var deviceModel = deviceListView.SelectedItem as DeviceModel;
        if (deviceModel!.BoxDiscoveryState == DiscoveryState.NotDiscovered)
        {
          RadMessageBox.Show("It seems the box is not connected, please first connect the box", MessageBoxButton.OK, false);
        }
        else
        {
          await ConnectionService.Instance.ResetIdentifyNodeAsync(deviceModel.HardwareId);
        }
      }
    }

    /// <summary>
    /// Hue bridges use the button-press flow. Other types pick from discovered hardware of the same
    /// type, and HardwareId changes only if an item was picked. The view model is disposed when the
    /// method ends.
    /// </summary>
    private async void AssignButton_Click(object sender, RoutedEventArgs e)
    {
      if (deviceListView.SelectedItem is not null)
      {
        var deviceModel = deviceListView.SelectedItem as DeviceModel;

        if (deviceModel!.DeviceType != DeviceType.HueBridge)
        {
          using var vm = new DiscoveredDevicesViewModel(deviceModel.DeviceType);
          var dlg = new AssignHardwareDialog(vm);
          dlg.Owner = Application.Current.MainWindow;

          if (dlg.ShowDialog() == true)
          {
            if (vm.SelectedItem?.Item is not null)
            {
              deviceModel.HardwareId = vm.SelectedItem?.Item?.BoxId;
            }

            deviceListView.ScrollIntoView(deviceListView.SelectedItem);
          }
        }
        else
        {
          await AssignHueBridge(deviceModel);
        }
      }
    }

    /// <summary>
    /// The first message box blocks until the user confirms. A background loop then animates
    /// progress while the bridge search runs. When the search ends, progress is pushed to 100,
    /// deactivated, and the loop is awaited before results are applied.
    /// </summary>
    private static async Task AssignHueBridge(DeviceModel deviceModel)
    {
      RadMessageBox.Show("Press the button on the bridge then press OK here.", MessageBoxButton.OK, false);

      var progress = RoomDirector.Instance.Progress;
      progress.Title = "Connecting to the hue bridge.";
      progress.Subject = "Waiting...";
      progress.Value = 0;
      progress.Active = true;
      var progressTask = Task.Run(async () =>
      {
        // Adds 1 every 300 ms and stops at 97 or when Active turns false. Example: from 0,
        // reaching 97 takes 97 steps, about 29 seconds, if the search is still running.
        while (progress.Active && progress.Value < 97)
        {
          progress.Value += 1;
          await Task.Delay(300);
        }
      });

      HueBridgeBasicInfoModel? bridge = await ConnectionService.Instance.FindBridgeWithButtonPressedAsync();
      progress.Value = 100;
      await Task.Delay(100);
      progress.Active = false;
      // Awaiting the loop ensures it has exited and will write no more values after the final 100.
      await progressTask;

      if (bridge is not null)
      {
        // The bridge id, API key and IP address are copied together, and only on success.
        deviceModel.HardwareId = bridge.BridgeId;
        deviceModel.HueApiKey = bridge.ApiKey;
        deviceModel.IpAddress = bridge.IpAddress;
        RadMessageBox.Show($"Bridge assigned. BridgeId: {bridge.BridgeId}, IpAddress: {bridge.IpAddress}", MessageBoxButton.OK, false);
      }
      else
      {
        RadMessageBox.Show("Getting bridge for button pressed failed.", MessageBoxButton.OK, false);
      }
    }

    /// <summary>
    /// Sets HardwareId to null.
    /// </summary>
    private void ClearHardwareAssignmentButton_Click(object sender, RoutedEventArgs e)
    {
      if (deviceListView.SelectedItem is not null)
      {
        var deviceModel = deviceListView.SelectedItem as DeviceModel;
        deviceModel!.HardwareId = null;
      }
    }

    private async void ImportHueButton_Click(object sender, RoutedEventArgs e)
    {
      if (deviceListView.SelectedItem is not null)
      {
        var deviceModel = deviceListView.SelectedItem as DeviceModel;
        await deviceModel!.ImportHueAsync();
      }
    }

    private async void CheckHueBridgeConnectionButton_Click(object sender, RoutedEventArgs e)
    {
      if (deviceListView.SelectedItem is not null)
      {
        var deviceModel = deviceListView.SelectedItem as DeviceModel;
        await deviceModel!.TestHueAsync();
      }
    }

    private async void TestModbusConnectionButton_Click(object sender, RoutedEventArgs e)
    {
      if (deviceListView.SelectedItem is DeviceModel deviceModel)
      {
        await deviceModel.TestModbusAsync();
      }
    }

    /// <summary>
    /// The message is shown first. Explorer then opens the device's customizable-files folder under
    /// DeviceFilesPath, and nothing more happens if that folder does not exist.
    /// </summary>
    private void BtnGotoDeviceFiles_Click(object sender, RoutedEventArgs e)
    {
      if (deviceListView.SelectedItem is not null)
      {
        RadMessageBox.Show(Calvavio.ErcLanguage.Resources.message_CustomizePlayerHtml, MessageBoxButton.OK, false);
        var deviceModel = deviceListView.SelectedItem as DeviceModel;

        var dirPath = Path.Combine(RoomDirector.Instance.DeviceViewModel.DeviceFilesPath, deviceModel!.CustomizableFilesDirName);
        if (Directory.Exists(dirPath))
        {
          Process.Start("explorer.exe", dirPath);
        }
      }
    }

    /// <summary>
    /// A chosen discovered node supplies both the profile and the NodeId. Otherwise the profile
    /// comes from the catalog item and NodeId stays unset. Names are remembered under "Pod:" plus
    /// the node type. UpdateHardwareInfo runs after any OK, even if no node was created.
    /// </summary>
    private void BtnNewNode_Click(object sender, RoutedEventArgs e)
    {
      if (deviceListView.SelectedItem is not null)
      {
        var deviceModel = deviceListView.SelectedItem as DeviceModel;
        using var vm = new CreateDeviceNodeViewModel(deviceModel!);
        var dlg = new CreateDeviceNodeDialog(vm);
        dlg.Owner = Application.Current.MainWindow;

        if (dlg.ShowDialog() == true)
        {
          if (vm.SelectedNode is not null)
          {
            var nodeModel = RoomDirector.Instance.DeviceViewModel.NewDeviceNode(deviceModel!, vm.SelectedNode?.ProfileName, vm.NodeName);
            if (nodeModel is not null)
            {
              RoomDirector.Instance.CreationNames.Remember($"Pod:{nodeModel.NodeType}", nodeModel.NodeName);
              nodeModel.NodeId = vm.SelectedNode?.NodeId;
            }
          }
          else
          {
            var nodeModel = RoomDirector.Instance.DeviceViewModel.NewDeviceNode(deviceModel!, vm.SelectedItem?.Item.ProfileName, vm.NodeName);
            if (nodeModel is not null)
            {
              RoomDirector.Instance.CreationNames.Remember($"Pod:{nodeModel.NodeType}", nodeModel.NodeName);
            }
          }

          deviceModel!.UpdateHardwareInfo();
        }
      }
    }

    /// <summary>
    /// Channels belong to a node when their GroupName equals the node name. They are moved to the
    /// new name before the node itself is renamed, then the channel filter is refreshed.
    /// </summary>
    private void BtnRenameNode_Click(object sender, RoutedEventArgs e)
    {
      DeviceModel? deviceModel = deviceListView.SelectedItem as DeviceModel;
      if (deviceModel?.SelectedNode is not null)
      {
        var nodeModel = deviceModel.SelectedNode;
        var vm = new NodeNameViewModel(deviceModel, nodeModel.NodeName);
        var dlg = new RenameNodeDialog(vm);
        dlg.Owner = Application.Current.MainWindow;

        if (dlg.ShowDialog() == true)
        {
          // ToList takes a snapshot, so the filter reads the old node name for every channel
          // before any change.
          foreach (var channel in RoomDirector.Instance.DeviceViewModel.ChannelCollection.Where(x => x.Device == deviceModel && x.GroupName == nodeModel.NodeName).ToList())
          {
            channel.GroupName = vm.NodeName;
          }

          nodeModel.NodeName = vm.NodeName;
          deviceModel.RefreshChannelFilter();
        }
      }
    }
    /// <summary>
    /// Every channel grouped under the node has its assignment cleared and is removed. The node is
    /// then removed from NodeList and the selection is cleared.
    /// </summary>
    private void BtnDeleteNode_Click(object sender, RoutedEventArgs e)
    {
      var deviceModel = deviceListView.SelectedItem as DeviceModel;
      if (deviceModel?.SelectedNode is not null)
      {
        var nodeModel = deviceModel.SelectedNode;
        // The ToList snapshot keeps the removals from changing the sequence being enumerated.
        foreach (var channel in RoomDirector.Instance.DeviceViewModel.ChannelCollection.Where(x => x.Device == deviceModel && x.GroupName == nodeModel.NodeName).ToList())
        {
          channel.ClearObjectAssignment();
          RoomDirector.Instance.DeviceViewModel.ChannelCollection.Remove(channel);
        }

        deviceModel.NodeList.Remove(deviceModel.SelectedNode);
        deviceModel.SelectedNode = null;
      }
    }

    /// <summary>
    /// On OK, the node takes the NodeId chosen in the dialog and the device's hardware info is
    /// refreshed.
    /// </summary>
    private void AssignNodeButton_Click(object sender, RoutedEventArgs e)
    {
      var deviceModel = deviceListView.SelectedItem as DeviceModel;
      if (deviceModel?.SelectedNode is not null)
      {
        var nodeModel = deviceModel.SelectedNode;
        using var nodeVm = new DiscoveredDeviceNodesViewModel(deviceModel, nodeModel.NodeType);
        var dlg = new AssignNodeDialog(nodeVm);
        dlg.Owner = Application.Current.MainWindow;

        if (dlg.ShowDialog() == true)
        {
          nodeModel.NodeId = nodeVm.ChosenNodeId;
          deviceModel.UpdateHardwareInfo();
        }
      }
    }

    private void ClearNodeAssignmentButton_Click(object sender, RoutedEventArgs e)
    {
      var deviceModel = deviceListView.SelectedItem as DeviceModel;
      if (deviceModel?.SelectedNode is not null)
      {
        deviceModel.SelectedNode.NodeId = null;
      }
    }

    /// <summary>
    /// The default start channel follows the fixture with the highest start channel. Example: a
    /// fixture at 10 with span 6 gives 16, and no fixtures gives 1. After creation, overlaps are
    /// checked with false.
    /// </summary>
    private void BtnNewFixture_Click(object sender, RoutedEventArgs e)
    {
      var deviceModel = deviceListView.SelectedItem as DeviceModel;
      // Chooses by start channel, not by end channel.
      DmxFixtureModel? lastFixture = deviceModel!.FixtureList.MaxBy(f => f.DmxChannel);
      int channelIndex = 1; // Default to 1
      if (lastFixture is not null)
      {
        channelIndex = lastFixture.DmxChannel + lastFixture.ChannelSpan;
      }

      var vm = new CreateDmxFixtureViewModel(deviceModel!)
      {
        DmxChannel = channelIndex,
      };
      var dlg = new CreateDmxFixtureDialog(vm);
      dlg.Owner = Application.Current.MainWindow;

      if (dlg.ShowDialog() == true && vm.SelectedItem != null)
      {
        var personality = vm.SelectedItem!.Item;
        RoomDirector.Instance.DeviceViewModel.NewDmxFixture(deviceModel!, personality, vm.FixtureName, vm.DmxChannel);
        RoomDirector.Instance.CreationNames.Remember(vm.NamingType, vm.FixtureName);
        deviceModel!.CheckForOverlaps(false);
      }
    }

    /// <summary>
    /// The dialog is seeded with the fixture's current name and DMX channel. UpdateDmxFixture
    /// applies the result only on OK.
    /// </summary>
    private void BtnEditFixture_Click(object sender, RoutedEventArgs e)
    {
      var deviceModel = deviceListView.SelectedItem as DeviceModel;
      if (deviceModel?.SelectedFixture is not null)
      {
        var fixtureModel = deviceModel?.SelectedFixture;
        var vm = new EditDmxFixtureViewModel(deviceModel!, fixtureModel!.Name, fixtureModel!.DmxChannel);
        var dlg = new EditDmxFixtureDialog(vm);
        dlg.Owner = Application.Current.MainWindow;

        if (dlg.ShowDialog() == true)
        {
          RoomDirector.Instance.DeviceViewModel.UpdateDmxFixture(deviceModel!, fixtureModel!, vm);
        }
      }
    }

    /// <summary>
    /// Channels grouped under the fixture name lose their assignment and are removed, then the
    /// fixture is removed and deselected.
    /// </summary>
    private void BtnDeleteFixture_Click(object sender, RoutedEventArgs e)
    {
      var deviceModel = deviceListView.SelectedItem as DeviceModel;
      if (deviceModel?.SelectedFixture is not null)
      {
        var fixtureModel = deviceModel.SelectedFixture;
        foreach (var channel in RoomDirector.Instance.DeviceViewModel.ChannelCollection.Where(x => x.Device == deviceModel && x.GroupName == fixtureModel.Name).ToList())
        {
          channel.ClearObjectAssignment();
          RoomDirector.Instance.DeviceViewModel.ChannelCollection.Remove(channel);
        }

        deviceModel.FixtureList.Remove(deviceModel.SelectedFixture);
        deviceModel.SelectedFixture = null;
      }
    }

    /// <summary>
    /// SelectedModbusDevice takes the result even when NewModbusDevice returns null. The name is
    /// remembered and the grid scrolled only when a device was created.
    /// </summary>
    private void BtnNewModbusDevice_Click(object sender, RoutedEventArgs e)
    {
      if (deviceListView.SelectedItem is not DeviceModel deviceModel)
      {
        return;
      }

      var vm = new CreateModbusDeviceViewModel(deviceModel);
      var dlg = new CreateModbusDeviceDialog(vm)
      {
        Owner = Application.Current.MainWindow
      };

      if (dlg.ShowDialog() == true && vm.SelectedItem is not null)
      {
        var modbusDevice = RoomDirector.Instance.DeviceViewModel.NewModbusDevice(deviceModel, vm.SelectedItem.Item, vm.DeviceName, vm.UnitId);
        deviceModel.SelectedModbusDevice = modbusDevice;
        if (modbusDevice is not null)
        {
          RoomDirector.Instance.CreationNames.Remember(vm.NamingType, modbusDevice.Name);
          modbusGridView.ScrollIntoView(modbusDevice);
        }
      }
    }

    /// <summary>
    /// The original name is kept because channels are matched by GroupName. They are moved to the
    /// new name before the device is renamed and its unit id updated.
    /// </summary>
    private void BtnEditModbusDevice_Click(object sender, RoutedEventArgs e)
    {
      if (deviceListView.SelectedItem is not DeviceModel gateway || gateway.SelectedModbusDevice is null)
      {
        return;
      }

      var modbusDevice = gateway.SelectedModbusDevice;
      string originalName = modbusDevice.Name;
      var vm = new EditModbusDeviceViewModel(gateway, modbusDevice);
      var dlg = new EditModbusDeviceDialog(vm)
      {
        Owner = Application.Current.MainWindow
      };

      if (dlg.ShowDialog() == true)
      {
        foreach (var channel in RoomDirector.Instance.DeviceViewModel.ChannelCollection.Where(channel => channel.Device == gateway && channel.GroupName == originalName).ToList())
        {
          channel.GroupName = vm.DeviceName;
        }

        modbusDevice.Name = vm.DeviceName;
        modbusDevice.UnitId = vm.UnitId;
        gateway.RefreshChannelFilter();
      }
    }

    /// <summary>
    /// Channels grouped under the Modbus device's name lose their assignment and are removed, then
    /// the device is removed from the gateway and deselected.
    /// </summary>
    private void BtnDeleteModbusDevice_Click(object sender, RoutedEventArgs e)
    {
      if (deviceListView.SelectedItem is not DeviceModel gateway || gateway.SelectedModbusDevice is null)
      {
        return;
      }

      var modbusDevice = gateway.SelectedModbusDevice;
      foreach (var channel in RoomDirector.Instance.DeviceViewModel.ChannelCollection.Where(channel => channel.Device == gateway && channel.GroupName == modbusDevice.Name).ToList())
      {
        channel.ClearObjectAssignment();
        RoomDirector.Instance.DeviceViewModel.ChannelCollection.Remove(channel);
      }

      gateway.ModbusDeviceList.Remove(modbusDevice);
      gateway.SelectedModbusDevice = null;
    }

    /// <summary>
    /// Loads the box's audio capabilities and reacts by load state. A Windows box gets a single
    /// default entry, and a success with non-ASIO audio stores one entry with the chosen card and
    /// master volume. UpdateAudioSettings runs after every state.
    /// </summary>
    private async void RequestAudioCapabilitiesButton_Click(object sender, RoutedEventArgs e)
    {
      if (deviceListView.SelectedItem is not DeviceModel deviceModel)
      {
        return;
      }

      var viewModel = new AudioSettingsViewModel(deviceModel);
      var loadResult = await viewModel.LoadAsync();

      switch (loadResult.State)
      {
        case AudioLoadState.NoConnection:
          RadMessageBox.Show(
            $"Cannot retrieve audio capabilities from server.\n\nDetails: {loadResult.ErrorMessage ?? "No connection."}",
            MessageBoxButton.OK,
            false);
          break;

        case AudioLoadState.WindowsOs:
          RadMessageBox.Show(
            "This device is running on Windows on the default device. Audio card settings must be configured in Windows itself.",
            MessageBoxButton.OK,
            false);
          deviceModel.AudioSettingsList.Clear();
          deviceModel.AudioSettingsList.Add(new AudioSettingsModel());
          break;

        case AudioLoadState.NoAudioCards:
          RadMessageBox.Show("No audio cards were found on this device.", MessageBoxButton.OK, false);
          break;

        case AudioLoadState.UnknownError:
          RadMessageBox.Show("Error retrieving audio capabilities. Check if the media box is attached and discovered", MessageBoxButton.OK, false);
          break;

        case AudioLoadState.Success:
          if (!deviceModel.IsAsioAudio)
          {
            var dialog = new AudioSettingsDialog(viewModel)
            {
              Owner = Application.Current.MainWindow
            };

            if (dialog.ShowDialog() == true)
            {
              deviceModel.AudioSettingsList.Clear();
              deviceModel.AudioSettingsList.Add(new AudioSettingsModel
              {
                AudioCardId = viewModel.AudioCardId,
                MasterVolume = viewModel.MasterVolume
              });
            }
          }
          else
          {
            // Entries are copied into new objects, so the prompts and edits in
            // SyncAsioCardSettings touch only the copies. The device's list changes only if the
            // ASIO dialog returns true.
            var existingConfigured = new ObservableCollection<AudioSettingsModel>(
              deviceModel.AudioSettingsList.Select(s => new AudioSettingsModel
              {
                AudioCardId = s.AudioCardId,
                AudioOutputCount = s.AudioOutputCount,
                Enabled = s.Enabled,
                MasterVolume = s.MasterVolume,
              }));

            SyncAsioCardSettings(viewModel.AudioCards, existingConfigured);

            // Build dialog list from configured cards that exist on the current box.
            var detected = existingConfigured
              .Where(s => viewModel.AudioCards.Any(c => c.IsAsio && c.Id == s.AudioCardId))
              .ToArray();

            var dialog = new AsioDevicesDialog(detected)
            {
              Owner = Application.Current.MainWindow
            };
            if (dialog.ShowDialog() == true)
            {
              deviceModel.AudioSettingsList.Clear();
              // Kept entries are configured cards that the box does not report as ASIO but that
              // the user chose not to remove; they are preserved unchanged ahead of the dialog's
              // results.
              foreach (var current in existingConfigured.Where(s => !detected.Contains(s)))
              {
                deviceModel.AudioSettingsList.Add(current);
              }

              foreach (var settings in dialog.Settings)
              {
                deviceModel.AudioSettingsList.Add(settings);
              }
            }
          }

          break;
      }

      deviceModel.UpdateAudioSettings();
    }

    /// <summary>
    /// Synchronizes the configured ASIO card settings with the cards reported by the current box: new cards are added,
    /// output counts are updated, and cards that are no longer published are removed after user confirmation.
    /// </summary>
    public static void SyncAsioCardSettings(ObservableCollection<AudioCardModel> audioCards, ObservableCollection<AudioSettingsModel> audioSettingsList)
    {
      // Add new cards / update output counts
      var asioCards = audioCards.Where(c => c.IsAsio).ToList();

      // Cards are matched by Id, and only the first entry with that id is updated.
      foreach (var card in asioCards)
      {
        var existing = audioSettingsList.FirstOrDefault(s => s.AudioCardId == card.Id);
        if (existing == null)
        {
          audioSettingsList.Add(new AudioSettingsModel
          {
            AudioCardId = card.Id,
            AudioOutputCount = card.OutputCount
          });
        }
        else
        {
          // Only a decrease prompts; an equal or larger count is applied silently. Example: 8
          // configured, 4 reported, so the prompt names outputs 5–8; OK stores 4 and Cancel keeps
          // 8.
          if (card.OutputCount < existing.AudioOutputCount &&
            RadMessageBox.Show(
              $"The AudioBox reports fewer output channels for '{card.Id}': {existing.AudioOutputCount} → {card.OutputCount}.\n\n" +
              $"Continuing will remove outputs {card.OutputCount + 1}–{existing.AudioOutputCount} and their routing assignments.\n\n" +
              "Choose Cancel to keep the current channel count and all assignments.",
              MessageBoxButton.OKCancel,
              false) != MessageBoxResult.OK)
          {
            // Leave the configured card untouched when the user cancels.
            continue;
          }

          existing.AudioOutputCount = card.OutputCount;
        }
      }

      // Remove cards the box no longer publishes
      for (int i = audioSettingsList.Count - 1; i >= 0; i--)
      {
        // Iterating from the end lets RemoveAt(i) drop an entry without shifting the indices still
        // to be visited.
        var settings = audioSettingsList[i];
        // Entries added by the first loop always match a card, so only pre-existing entries can be
        // offered for removal.
        if (!asioCards.Any(c => c.Id == settings.AudioCardId))
        {
          var result = RadMessageBox.Show(
            $"The AudioBox not longer publishes '{settings.DisplayName}'. Do you want to remove it?\n\nWarning: Removing this audio card will break any existing AudioPlayer output assignments to this audio device.",
            MessageBoxButton.OKCancel,
            false);

          if (result == MessageBoxResult.OK)
          {
            audioSettingsList.RemoveAt(i);
          }
        }
      }
    }
  }
}
