/*
 * Wraps one room object as a row for a room hierarchy grid, exposing display text for its group,
 * subgroup, owning lock, type, device and channel. It listens weakly to the item's PropertyChanged
 * and to its current DeviceChannel's PropertyChanged, then re-raises those changes under the row's
 * own property names. When the item's DeviceChannel changes, the channel subscription is moved to
 * the new channel. Update recomputes the group, subgroup and lock names from a placement and an
 * organization, and notifies only for names that actually changed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.Services;

namespace Calvavio.ErcDesigner.DataModels;

public sealed class RoomHierarchyRow : INotifyPropertyChanged
{
    /// <summary>
    /// Shared by all rows; turns ResourceType into display text for items that are not logic
    /// components.
    /// </summary>
    private static readonly EnumToNameConverter TypeNameConverter = new();
    /// <summary>
    /// Channel that ChannelChanged is currently attached to, kept so the handler can be detached
    /// when Item.DeviceChannel is replaced.
    /// </summary>
    private DeviceChannelModel? _channel;

    internal RoomHierarchyRow(ObjectModel item, string? ownerLockId) {
        Item = item;
        OwnerLockId = ownerLockId;
        // The weak handler lets the item raise events without holding the row alive through the
        // subscription.
        WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler(
            item, nameof(INotifyPropertyChanged.PropertyChanged), ItemChanged
        );
        // Attaches to the item's initial channel, if it has one.
        TrackChannel();
    }

    public ObjectModel Item { get; }
    public LogicComponentModel? LogicComponent => Item as LogicComponentModel;
    /// <summary>
    /// Id of the lock that owns this item; a non-null value makes IsInherited true.
    /// </summary>
    public string? OwnerLockId { get; }
    /// <summary>
    /// Group, Subgroup and the three name properties stay null until Update first runs.
    /// </summary>
    public string? Group { get; private set; }
    public string? Subgroup { get; private set; }
    public string? GroupName { get; private set; }
    public string? SubgroupName { get; private set; }
    public string? LockName { get; private set; }
    public string DisplayName => Item.Name;
    public bool IsFolder => false;
    public int SortRank => 0;

    public bool IsExpanded {
        get => false;
        // DataGrid group expanders own this state. Do not persist it as room structure.
        set { }
    }

    public string SubtypeName => Item.GridSubtype;

    /// <summary>
    /// Logic components show "Logic", "Operation" or their enum name; other items use the converter
    /// and fall back to an empty string when it yields null.
    /// </summary>
    public string TypeName => Item is LogicComponentModel logic
        ? logic.PresentationType switch { PresentationType.Logic => "Logic", PresentationType.Operation => "Operation", var x => x.ToString() }
        : TypeNameConverter.Convert(Item.ResourceType, typeof(string), null, System.Globalization.CultureInfo.CurrentCulture)?.ToString() ?? "";

    /// <summary>
    /// Lights report their device summary; other items report their channel's device id, or an
    /// empty string when there is no channel or device.
    /// </summary>
    public string DeviceId => Item is LightModel light
        ? light.DeviceSummary
        : Item.DeviceChannel?.Device?.Id ?? "";

    public string ChannelName => Item is LightModel light
        ? light.AssignmentSummary
        : Item.DeviceChannel?.ChannelName ?? "";

    public bool IsInherited => OwnerLockId != null;
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Maps item property names to row property names; a DeviceChannel change raises both DeviceId
    /// and ChannelName and moves the channel subscription.
    /// </summary>
    private void ItemChanged(object? sender, PropertyChangedEventArgs e) {
        if (e.PropertyName == nameof(ObjectModel.GridProperties)) Notify(nameof(ObjectModel.GridProperties));
        if (e.PropertyName == nameof(ObjectModel.GridSubtype)) Notify(nameof(SubtypeName));
        if (e.PropertyName is nameof(ObjectModel.Id) or nameof(ObjectModel.Name)) Notify(nameof(DisplayName));
        if (e.PropertyName is nameof(ObjectModel.DeviceChannel) or nameof(LightModel.DeviceSummary)) Notify(nameof(DeviceId));
        // Without this step, later edits on the new channel would go unreported while the old
        // channel kept raising updates.
        if (e.PropertyName == nameof(ObjectModel.DeviceChannel)) TrackChannel();
        if (e.PropertyName is nameof(ObjectModel.DeviceChannel) or nameof(LightModel.AssignmentSummary)) Notify(nameof(ChannelName));
    }

    private void TrackChannel() {
        // A reference check, so re-raising DeviceChannel with the same object (or null twice)
        // leaves the subscription as it is.
        if (ReferenceEquals(_channel, Item.DeviceChannel)) return;
        if (_channel is not null)
            WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.RemoveHandler(
                _channel, nameof(INotifyPropertyChanged.PropertyChanged), ChannelChanged
            );
        _channel = Item.DeviceChannel;
        if (_channel is not null)
            WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler(
                _channel, nameof(INotifyPropertyChanged.PropertyChanged), ChannelChanged
            );
    }

    private void ChannelChanged(object? sender, PropertyChangedEventArgs e) {
        if (e.PropertyName is nameof(DeviceChannelModel.ChannelName) or nameof(DeviceChannelModel.FullName))
            Notify(nameof(ChannelName));
        if (e.PropertyName == nameof(DeviceChannelModel.Device)) Notify(nameof(DeviceId));
    }

    /// <summary>
    /// If the group id is not found, GroupName becomes mainGroupName, or "" when hideDefaultNames
    /// is set; subgroups then come from the organization-level list. Example: Group "g1" is missing
    /// and hideDefaultNames is false, so GroupName = mainGroupName and subgroups are looked up in
    /// organization.Subgroups.
    /// </summary>
    internal void Update(
        RoomPlacement placement, CfgRoomOrganization organization,
        IEnumerable<LogicComponentModel> locks, string mainGroupName, bool hideDefaultNames = false) {
        // The old names are captured first, so only names that really changed raise notifications
        // below.
        var oldGroup = GroupName; var oldSub = SubgroupName; var oldLock = LockName;
        Group = placement.Group; Subgroup = placement.Subgroup;
        var group = organization.Groups.FirstOrDefault(a => a.Id == Group);
        GroupName = group?.Name ?? (hideDefaultNames ? "" : mainGroupName);
        var subs = group?.Subgroups ?? organization.Subgroups;
        SubgroupName = subs?.FirstOrDefault(e => e.Id == Subgroup)?.Name
            ?? (hideDefaultNames ? "" : "(No subgroup)");
        // If no lock matches OwnerLockId, LockName is an empty string.
        LockName = locks.FirstOrDefault(l => l.Id == OwnerLockId)?.Name ?? "";
        if (GroupName != oldGroup) Notify(nameof(GroupName));
        if (SubgroupName != oldSub) Notify(nameof(SubgroupName));
        if (LockName != oldLock) Notify(nameof(LockName));
    }

    private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
