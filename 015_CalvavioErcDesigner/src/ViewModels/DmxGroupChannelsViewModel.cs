/*
 * Splits DMX light channels into two lists for editing a group: the current members and the
 * compatible channels that can still be added. The constructor rejects a light type that is not a
 * valid group type, keeps only the requested members that are compatible, and fills the candidate
 * list from the room director's channel collection, minus the members. AddChannels and
 * RemoveChannels move channels between the two lists, so a channel never sits in both. The static
 * helpers pass the compatibility rules on from DmxGroupCompatibility and let other code check a
 * type before it builds this view model.
 */
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows.Data;

namespace Calvavio.ErcDesigner.ViewModels;

/// <summary>
/// Manages the DMX channels that belong to a group and the generic DMX channels which may still be added.
/// </summary>
public sealed class DmxGroupChannelsViewModel
{
    public DmxGroupChannelsViewModel(LightType groupLightType, IEnumerable<DeviceChannelModel> memberChannels)
    {
        EnsureValidGroupType(groupLightType);
        GroupLightType = groupLightType;

        HashSet<LightType> compatibleTypes = GetCompatibleMemberTypes(groupLightType).ToHashSet();
        // A null argument counts as no members, and duplicates are removed. Requested channels
        // that fail the compatibility check are dropped without any message.
        DeviceChannelModel[] requestedChannels = (memberChannels ?? []).Distinct().ToArray();
        MemberChannels.AddRange(requestedChannels.Where(channel => IsCompatibleDmxChannel(channel, compatibleTypes)));

        // Keep the insertion order stable while editing. A live, grouped CollectionView would
        // immediately move a newly checked member into its device/group section.
        CompatibleChannels.AddRange(
            RoomDirector.Instance.DeviceViewModel.ChannelCollection
                .Where(channel => IsCompatibleDmxChannel(channel, compatibleTypes))
                .Where(channel => !MemberChannels.Contains(channel))
                .OrderBy(channel => channel.Device.Id)
                .ThenBy(channel => channel.GroupName)
                .ThenBy(channel => channel.Id));

        // A plain view over CompatibleChannels with no grouping or sorting, so it shows the list's
        // own order.
        CompatibleChannelsView = new ListCollectionView(CompatibleChannels);
    }

    public LightType GroupLightType { get; }
    /// <summary>
    /// Copied once into an array when the type is initialised.
    /// </summary>
    public static LightType[] AllowedGroupLightTypes { get; } = [.. DmxGroupCompatibility.AllowedGroupLightTypes];
    public ObservableCollection<DeviceChannelModel> CompatibleChannels { get; } = [];
    public ObservableCollection<DeviceChannelModel> MemberChannels { get; } = [];
    public ListCollectionView CompatibleChannelsView { get; }

    public string CompatibilityExplanation =>
        $"Only DMX channels compatible with the {GroupLightType} group type are shown. " +
        $"Compatible member types: {string.Join(", ", GetCompatibleMemberTypes(GroupLightType))}.";

    public void AddChannels(IEnumerable<DeviceChannelModel> channels) =>
        MoveChannels(channels, CompatibleChannels, MemberChannels);

    public void RemoveChannels(IEnumerable<DeviceChannelModel> channels) =>
        MoveChannels(channels, MemberChannels, CompatibleChannels);

    /// <summary>
    /// Throws ArgumentException for a type that cannot be a group type, just as the constructor
    /// does.
    /// </summary>
    public static IReadOnlyList<LightType> GetCompatibleMemberTypes(LightType groupLightType)
    {
        EnsureValidGroupType(groupLightType);
        return DmxGroupCompatibility.GetCompatibleMemberTypes(groupLightType);
    }

    public static bool IsCompatibleMemberType(LightType groupLightType, LightType memberLightType) =>
        DmxGroupCompatibility.IsCompatibleMemberType(groupLightType, memberLightType);

    private static void EnsureValidGroupType(LightType groupLightType)
    {
        if (!DmxGroupCompatibility.IsValidGroupType(groupLightType))
        {
            throw new ArgumentException(
                $"{groupLightType} cannot be used as a DMX group Light type.",
                nameof(groupLightType));
        }
    }

    /// <summary>
    /// The property pattern is false for a null channel or a null Device, so such entries are
    /// filtered out instead of throwing.
    /// </summary>
    private static bool IsCompatibleDmxChannel(DeviceChannelModel channel, HashSet<LightType> compatibleTypes) =>
        channel is { Device.DmxApplicable: true, ResourceType: ResourceType.Light } &&
        compatibleTypes.Contains(channel.LightType);

    private static void MoveChannels(
        IEnumerable<DeviceChannelModel> channels,
        ObservableCollection<DeviceChannelModel> source,
        ObservableCollection<DeviceChannelModel> destination)
    {
        // The input is made distinct and copied before any change, so the caller may pass the
        // source list itself or a view over it without hitting a modified-collection error during
        // the loop. Example: with source [A,B], destination [C] and input [B,B,D], B moves and the
        // destination becomes [C,B], while D is ignored because it was not in the source.
        foreach (DeviceChannelModel channel in (channels ?? []).Distinct().ToArray())
        {
            if (source.Remove(channel) && !destination.Contains(channel)) { destination.Add(channel); }
        }
    }
}
