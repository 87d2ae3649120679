/*
 * Keeps the open room's Modbus profiles in an observable collection for editing. SetRoom copies
 * each stored profile into a view-model profile and then appends the built-in profiles from
 * application configuration. SaveRoom converts the whole collection back and replaces the room's
 * profile array. CloseRoom empties the collection. SetRoom appends without clearing, so CloseRoom
 * has to run between rooms or the profiles of both rooms pile up.
 */
using Microsoft.Extensions.Configuration;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.ViewModels;

public class ModbusProfileViewModel
{
    /// <summary>
    /// Shared with the view through ItemCollection, so additions and removals here reach bound
    /// controls directly.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<ModbusProfile> _itemCollection;
    private IConfiguration _configuration;

    public ModbusProfileViewModel(IConfiguration configuration)
    {
        _configuration = configuration;
        _itemCollection = new();
    }

    public System.Collections.ObjectModel.ObservableCollection<ModbusProfile> ItemCollection => _itemCollection;

    public void SetRoom(RoomModel room)
    {
        foreach (var profile in room.ResourceConfiguration.ModbusProfiles)
            _itemCollection.Add(FromConfiguration(profile));

        // Built-ins are added after the room's own profiles, so a stored profile with the same
        // name wins and the built-in one is skipped.
        AddBuiltInProfiles();
    }

    public void CloseRoom()
    {
        _itemCollection.ClearOneByOne();
    }

    public void SaveRoom(RoomModel room)
    {
        // Built-in profiles in the collection are saved too, with IsBuiltIn set to true.
        room.ResourceConfiguration.ModbusProfiles = _itemCollection.Select(ToConfiguration).ToArray();
    }

    public void AddBuiltInProfiles()
    {
        // A missing or empty "ModbusBuiltInProfiles" section binds to null, which becomes an empty
        // array.
        var builtInProfiles = _configuration.GetSection("ModbusBuiltInProfiles").Get<ModbusProfile[]>() ?? [];

        // The Where is evaluated lazily against the live collection, so a built-in is also skipped
        // when an earlier built-in with the same name was just added; names compare with ordinal,
        // case-sensitive equality.
        foreach (var profile in builtInProfiles.Where(profile => !_itemCollection.Any(current => current.Name == profile.Name)))
        {
            // Marked built-in whatever the configuration entry says.
            profile.IsBuiltIn = true;
            _itemCollection.Add(profile);
        }
    }

    /// <summary>
    /// Copies every field one to one and maps each channel through the channel overload;
    /// ToConfiguration mirrors this in the other direction.
    /// </summary>
    private static ModbusProfile FromConfiguration(CfgModbusProfile profile)
        => new()
        {
            Name = profile.Name,
            Title = profile.Title,
            IsBuiltIn = profile.IsBuiltIn,
            AddressBase = profile.AddressBase,
            DefaultByteOrder = profile.DefaultByteOrder,
            DefaultWordOrder = profile.DefaultWordOrder,
            Channels = profile.Channels.Select(FromConfiguration).ToArray()
        };

    private static ModbusProfileChannel FromConfiguration(CfgModbusProfileChannel channel)
        => new()
        {
            ChannelAddress = channel.ChannelAddress,
            ResourceType = channel.ResourceType,
            DataArea = channel.DataArea,
            RegisterAddress = channel.RegisterAddress,
            DataType = channel.DataType,
            BitIndex = channel.BitIndex,
            RawValueAtZero = channel.RawValueAtZero,
            RawValueAtFullScale = channel.RawValueAtFullScale
        };

    private static CfgModbusProfile ToConfiguration(ModbusProfile profile)
        => new()
        {
            Name = profile.Name,
            Title = profile.Title,
            IsBuiltIn = profile.IsBuiltIn,
            AddressBase = profile.AddressBase,
            DefaultByteOrder = profile.DefaultByteOrder,
            DefaultWordOrder = profile.DefaultWordOrder,
            Channels = profile.Channels.Select(ToConfiguration).ToArray()
        };

    private static CfgModbusProfileChannel ToConfiguration(ModbusProfileChannel channel)
        => new()
        {
            ChannelAddress = channel.ChannelAddress,
            ResourceType = channel.ResourceType,
            DataArea = channel.DataArea,
            RegisterAddress = channel.RegisterAddress,
            DataType = channel.DataType,
            BitIndex = channel.BitIndex,
            RawValueAtZero = channel.RawValueAtZero,
            RawValueAtFullScale = channel.RawValueAtFullScale
        };
}
