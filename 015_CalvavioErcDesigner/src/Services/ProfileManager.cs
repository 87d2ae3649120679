/*
 * Holds the device and device node profiles read from the application configuration and looks them
 * up by profile name or by type. Init must run once RoomDirector.Instance.Configuration is
 * available; before that both collections are empty and every lookup returns null.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Services;
using Calvavio.ErcPrimitives.Types;

namespace Calvavio.ErcDesigner.Services;

/// <summary>
/// A singleton class to manage the device and device node profiles.
/// </summary>
public class ProfileManager
{
    private static ProfileManager instance;
    public static ProfileManager Instance
    {
        get
        {
            // The instance is created on first access and kept afterwards.
            instance ??= new ProfileManager();
            return instance;
        }
            
    }

    private readonly Dictionary<string, DeviceProfile> _deviceProfiles = new();
    public IEnumerable<DeviceProfile> DeviceProfiles => _deviceProfiles.Values;

    private readonly Dictionary<string, DeviceNodeProfile> _nodeProfiles = new();
    public IEnumerable<DeviceNodeProfile> DeviceNodeProfiles => _nodeProfiles.Values;

    public ProfileManager()
    {
    }
        
    public void Init()
    {
        var config = RoomDirector.Instance.Configuration;

        // A missing section binds to null and falls back to an empty list; profiles whose Visible
        // is not true are left out.
        var profiles = config.GetSection("DeviceProfiles").Get<List<DeviceProfile>>() ?? [];
        foreach (var profile in profiles.Where(p => p.Visible == true))
        {
            // Keyed by ProfileName, so a later entry with the same name replaces an earlier one; a
            // second Init adds to the existing entries without clearing them.
            _deviceProfiles[profile.ProfileName] = profile;
        }
            
            
        var nodeProfiles = config.GetSection("DeviceNodeProfiles").Get<List<DeviceNodeProfile>>() ?? [];
        foreach (var nodeProfile in nodeProfiles.Where(p => p.Visible == true))
        {
            _nodeProfiles[nodeProfile.ProfileName] = nodeProfile;
        }
    }

    public DeviceProfile GetDeviceProfile(string profileName)
    {
        _deviceProfiles.TryGetValue(profileName, out var profile);
        return profile;
    }

    public DeviceProfile GetDeviceProfile(DeviceType deviceType)
    {
        // Returns the first match in the dictionary's enumeration, or null when no visible profile
        // has that type.
        return _deviceProfiles.Values.FirstOrDefault(p => p.DeviceType == deviceType);
    }

    public DeviceNodeProfile GetDeviceNodeProfile(string profileName)
    {
        _nodeProfiles.TryGetValue(profileName, out var profile);
        return profile;
    }
        
    public DeviceNodeProfile GetDeviceNodeProfile(DeviceNodeType nodeType)
    {
        return _nodeProfiles.Values.FirstOrDefault(p => p.DeviceNodeType == nodeType);
    }
}
