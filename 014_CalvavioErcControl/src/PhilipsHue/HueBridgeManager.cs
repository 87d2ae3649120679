/*
 * Tracks Hue bridges on the network and the drivers connected to them. Known bridges are loaded
 * from a JSON cache file, refreshed from an internet discovery service with mDNS as the fallback,
 * merged by bridge id and written back to the cache. InitAsync loads and discovers, and Start then
 * runs a timer that calls DoConnectionLogics on every driver at each heartbeat. CreateBridgeDriver
 * keeps one driver per bridge id and ReleaseBridgeDriver removes it; the driver list is accessed
 * under a lock, the discovered-bridge list is not. The remaining methods query a bridge directly
 * through LocalHueApi to test keys, read its inventory or pair.
 */
using HueApi;
using HueApi.ColorConverters;
using HueApi.ColorConverters.Original.Extensions;
using HueApi.Models;
using HueApi.Models.Responses;
using Microsoft.Extensions.Configuration;
using Calvavio.ErcBasics;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl.Services;
using Calvavio.ErcPrimitives.Types;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Tmds.MDns;
using Light = HueApi.Models.Light;
using Task = System.Threading.Tasks.Task;

namespace Calvavio.ErcControl.PhilipsHue;

public class HueBridgeManager
{
    private readonly IConfiguration _configuration;
    private readonly DriverFactory _driverFactory;

    /// <summary>
    /// Shared between timer ticks and callers. Every access locks on the list itself.
    /// </summary>
    private readonly List<DriverBase> _bridgeDrivers = new();

    /// <summary>
    /// Read from the HueBridgeHeartBeatInterval setting, with a default of 10 seconds.
    /// </summary>
    private readonly TimeSpan _heartBeatInterval;
    public string _bridgeCachFilePath;
    private readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Replaced as a whole by ReadBridgeCacheFile and extended or updated by DiscoverBridgesAsync.
    /// Entries are identified by BridgeId.
    /// </summary>
    private List<HueBridgeInfo> _discoveredBridges = new();
    private Timer _connectionLogicTimer;
    /// <summary>
    /// Set while a heartbeat runs, so a tick that fires before the previous one finishes returns at
    /// once.
    /// </summary>
    private bool _busy;

    public HueBridgeManager(IConfiguration configuration, DriverFactory driverFactory)
    {
        _configuration = configuration;
        _driverFactory = driverFactory;

        _heartBeatInterval = _configuration.GetValue("HueBridgeHeartBeatInterval", TimeSpan.FromSeconds(10));

        var configBasePath = Path.Combine(BasicInfo.StorageBasePath, BasicInfo.CoreConfigDir);
        _bridgeCachFilePath = Path.Combine(configBasePath, BasicInfo.HueBridgeCacheFileName);
    }

    public async Task InitAsync()
    {
        Log.Information("Initialising HUE....");
        ReadBridgeCacheFile();
        await DiscoverBridgesAsync();
    }

    public void Start()
    {
        // The first tick comes after 500 ms, and later ticks follow at the heartbeat interval.
        _connectionLogicTimer = new Timer(OnTimedEvent, null, TimeSpan.FromMilliseconds(500), _heartBeatInterval);
    }

    public void Stop()
    {
        _connectionLogicTimer?.Dispose();
        _connectionLogicTimer = null;
    }


    private void OnTimedEvent(object state)
    {
        DoHeartBeat();
    }

    private void DoHeartBeat()
    {
        if (_busy)
            return;

        _busy = true;

        try
        {
            DriverBase[] drivers;
            lock (_bridgeDrivers)
            {
                // The copy is taken under the lock so that connection work runs outside it. This
                // lets CreateBridgeDriver and ReleaseBridgeDriver proceed in the meantime.
                drivers = _bridgeDrivers.ToArray();
            }

            // A driver that is not a HueBridgeDriver throws InvalidCastException, which is logged
            // below. The remaining drivers are then skipped for that tick.
            foreach (var driver in drivers.Cast<HueBridgeDriver>())
            {
                driver.DoConnectionLogics();
            }
        }
        catch (Exception e)
        {
            // Only the message is logged. The next tick runs as usual.
            Log.Error("Exception in DoHeartBeat of HueBridgeManager. Exception: {Exception}", e.Message);
        }
        finally
        {
            _busy = false;
        }
    }

    public DriverBase CreateBridgeDriver(string bridgeId, string apiKey)
    {
        lock (_bridgeDrivers)
        {
            //check if driver exists
            var driver = _bridgeDrivers.FirstOrDefault(x => x.HardwareId == bridgeId);
            if (driver == null)
            {
                var bridge = _discoveredBridges.FirstOrDefault(x => x.BridgeId == bridgeId);
                // The bridge must be known from discovery or the cache; otherwise null is returned
                // and no driver is created.
                if(bridge == null)
                    return null;

                driver = _driverFactory.Create(DeviceType.HueBridge, new DriverSettings
                {
                    HardwareId = bridgeId,
                    IpAddress = bridge.IpAddress,
                    ApiKey = apiKey
                });
                _bridgeDrivers.Add(driver);
            }

            return driver;
        }
    }

    internal void ReleaseBridgeDriver(DriverBase driver)
    {
        lock (_bridgeDrivers)
        {
            // Removal is by reference, and a driver that is not in the list is ignored.
            _bridgeDrivers.Remove(driver);
        }
    }

    public async Task DiscoverBridgesAsync()
    {
        var discovered = await DiscoverBridgesFromInternetAsync();

        // Internet discovery returns null on failure. Both null and an empty result trigger the
        // mDNS fallback.
        if (discovered is null || discovered.Count == 0)
        {
            Log.Information("No bridges found via internet. Falling back to mDNS...");
            discovered = await DiscoverBridgesFromMdnsAsync();
        }

        if (discovered is not null)
        {
            // Known bridges get their new address and port, and new ones are appended. Bridges not
            // seen this time stay in the list. Duplicate ids within one result collapse, because
            // the second occurrence updates the first.
            foreach (var bridge in discovered)
            {
                var existing = _discoveredBridges.FirstOrDefault(b => b.BridgeId == bridge.BridgeId);
                if (existing is not null)
                {
                    existing.IpAddress = bridge.IpAddress;
                    existing.Port = bridge.Port;
                }
                else
                {
                    _discoveredBridges.Add(bridge);
                }
            }

            // mDNS always returns a list, so the cache file is rewritten on every call, even when
            // no bridge was found.
            WriteBridgeCacheFile();
        }
    }

    private async Task<List<HueBridgeInfo>> DiscoverBridgesFromInternetAsync()
    {
        using HttpClient httpClient = new();
        try
        {
            // The URL comes from the HueBridgeDiscoveryUrl setting, with a built-in default. HTTP
            // and JSON failures are both logged and turned into null.
            var json = await httpClient.GetStringAsync(_configuration.GetValue("HueBridgeDiscoveryUrl", "https://discovery.meethue.com/"));
            return JsonSerializer.Deserialize<List<HueBridgeInfo>>(json);
        }
        catch (Exception ex)
        {
            Log.Error("Internet bridge discovery failed: {Error}", ex.Message);
            return null;
        }
    }

    private string ConvertMdnsHostToBridgeId(string hostname)
    {
        // A 12-character hostname gets "fffe" inserted after its sixth character, so
        // "aabbccddeeff" becomes "aabbccfffeddeeff". Hostnames of other lengths are returned
        // unchanged.
        if (hostname.Length == 12)
            return hostname.Substring(0, 6) + "fffe" + hostname.Substring(6);
        return hostname;
    }

    private async Task<List<HueBridgeInfo>> DiscoverBridgesFromMdnsAsync()
    {
        var discovered = new List<HueBridgeInfo>();

        var browser = new ServiceBrowser();
        browser.ServiceAdded += (s, evt) =>
        {
            var svc = evt.Announcement;
            // The handler runs for each announced service and ignores services of other types.
            if (svc.Type != "_hue._tcp") return;

            var bridge = new HueBridgeInfo
            {
                BridgeId = ConvertMdnsHostToBridgeId(svc.Hostname),
                IpAddress = svc.Addresses.FirstOrDefault()?.ToString(),
                Port = svc.Port
            };

            discovered.Add(bridge);
            Log.Information("mDNS found Hue Bridge: {Id} at {IP}:{Port}", bridge.BridgeId, bridge.IpAddress, bridge.Port);
        };

        browser.StartBrowse("_hue._tcp");
        // Announcements are collected for a fixed 5-second window; bridges announcing later are
        // not included.
        await Task.Delay(TimeSpan.FromSeconds(5));
        browser.StopBrowse();

        return discovered;
    }

    private void WriteBridgeCacheFile()
    {
        var json = JsonSerializer.Serialize(_discoveredBridges, _jsonOptions);
        // The whole file is overwritten, and I/O exceptions propagate to the caller.
        File.WriteAllText(_bridgeCachFilePath, json);
    }

    public void ReadBridgeCacheFile()
    {
        // A missing file leaves the list unchanged, and so does JSON that deserializes to null.
        // Malformed JSON throws.
        if (File.Exists(_bridgeCachFilePath))
        {
            var content = File.ReadAllText(_bridgeCachFilePath);
            var bridges = JsonSerializer.Deserialize<List<HueBridgeInfo>>(content);
            if (bridges != null)
                _discoveredBridges = bridges;
        }
    }

    public IEnumerable<HueBridgeInfo> GetList()
    {
        // Returns a snapshot, so later discovery changes do not show up in it.
        return new ReadOnlyCollection<HueBridgeInfo>(_discoveredBridges.ToArray());
    }

    public async Task<(bool Success, string ErrorMessage)> TestConnectionAsync(string bridgeId, string key)
    {
        var bridge = _discoveredBridges.FirstOrDefault(x => x.BridgeId == bridgeId);
        if (bridge != null)
        {
            try
            {
                var api = new LocalHueApi(bridge.IpAddress, key);
                // Any successful bridge query counts as a valid key. API errors are joined into
                // the message, and exceptions such as an unreachable host are logged and returned
                // as a failure. An unknown bridge id throws NotFound instead of returning a
                // failure tuple.
                var bridgeResponse = await api.Bridge.GetAllAsync();

                if (bridgeResponse != null)
                {
                    if (bridgeResponse.HasErrors)
                    {
                        return (false, string.Join(", ", bridgeResponse.Errors));
                    }

                    return (true, null);
                }

                return (false, "No bridge response");
            }
            catch (Exception e)
            {
                Log.Error("Error to connect to Hue bridge when testing connection. Exception: {Exception}", e.Message);
                return (false, e.Message);
            }
        }

        throw new HueQueryException(HueErrorType.NotFound, "Bridge assignment not found.");
    }

    public async Task<HueBridgeInfo> GetBridgeData(string bridgeId, string key)
    {
        var discoveredBridge = _discoveredBridges.FirstOrDefault(x => x.BridgeId == bridgeId);
        if (discoveredBridge != null)
        {
            try
            {
                var api = new LocalHueApi(discoveredBridge.IpAddress, key);
                // Lights, rooms, zones and scenes are fetched one after another. A null response
                // or an error list at any step throws. The catch below wraps every exception,
                // including these, in a new HueQueryException whose message begins with "Error
                // requesting lights state", whichever step failed.
                var lightResponse = await api.Light.GetAllAsync();

                var lights = Array.Empty<HueLightInfo>();
                if (lightResponse != null)
                {
                    if (lightResponse.HasErrors)
                    {
                        throw new HueQueryException("Error requesting lights state: Error: " +
                                                    string.Join(", ", lightResponse.Errors));
                    }

                    lights = lightResponse.Data.Select(l => new HueLightInfo
                    {
                        Id = l.Id,
                        Name = l.Metadata?.Name,
                        HueType = l.Type,
                        LightType = LightType.RgbCct
                    }).ToArray();
                }
                else
                {
                    throw new HueQueryException("Error requesting lights state, result is null");
                }

                var roomResponse = await api.Room.GetAllAsync();
                var rooms = Array.Empty<HueLightInfo>();
                if (roomResponse != null)
                {
                    if (roomResponse.HasErrors)
                    {
                        throw new HueQueryException("Error requesting hue room state: Error: " +
                                                    string.Join(", ", roomResponse.Errors));
                    }

                    rooms = roomResponse.Data.Select(l => new HueLightInfo
                    {
                        Id = l.Services.FirstOrDefault(sv => sv.Rtype == "grouped_light")?.Rid ?? Guid.Empty,
                        Name = l.Metadata?.Name,
                        HueType = l.Type,
                        LightType = LightType.RgbCct
                    }).ToArray();
                    rooms = rooms.Where(x => x.Id != Guid.Empty).ToArray();
                }
                else
                {
                    throw new HueQueryException("Error requesting hue room state, result is null");
                }


                var zonesRes = await api.Zone.GetAllAsync();
                var zones = Array.Empty<HueLightInfo>();
                if (zonesRes != null)
                {
                    if (zonesRes.HasErrors)
                    {
                        throw new HueQueryException("Error requesting hue zone state: Error: " +
                                                    string.Join(", ", zonesRes.Errors));
                    }

                    zones = zonesRes.Data.Select(l => new HueLightInfo
                    {
                        Id = l.Services.FirstOrDefault(sv => sv.Rtype == "grouped_light")?.Rid ?? Guid.Empty,
                        Name = l.Metadata?.Name,
                        HueType = l.Type,
                        LightType = LightType.RgbCct
                    }).ToArray();
                    zones = zones.Where(x => x.Id != Guid.Empty).ToArray();
                }
                else
                {
                    throw new HueQueryException("Error requesting hue zone state, result is null");
                }

                var sceneResponse = await api.Scene.GetAllAsync();

                var scenes = Array.Empty<HueSceneInfo>();
                if (sceneResponse != null)
                {
                    if (sceneResponse.HasErrors)
                    {
                        throw new HueQueryException("Error requesting scenes: Error: " +
                                                    string.Join(", ", sceneResponse.Errors));
                    }

                    scenes = sceneResponse.Data.Select(l => new HueSceneInfo
                    {
                        Id = l.Id,
                        Name = l.Metadata.Name
                    }).ToArray();
                }
                else
                {
                    throw new HueQueryException("Error requesting scenes, result is null");
                }
                
                // The address data comes from the discovered entry, and the inventory comes from
                // the calls above.
                return new HueBridgeInfo
                {
                    BridgeId = discoveredBridge.BridgeId,
                    IpAddress = discoveredBridge.IpAddress,
                    Port = discoveredBridge.Port,
                    Lights = lights,
                    Rooms = rooms,
                    Zones = zones,
                    Scenes = scenes
                };
            }
            catch (Exception e)
            {
                throw new HueQueryException("Error requesting lights state: Error: " + e.Message);
            }
        }

        // An unknown id throws outside the try block, so it keeps its NotFound error type.
        throw new HueQueryException(HueErrorType.NotFound,
            "Error requesting lights state, bridge not found: BridgeId: " + bridgeId);
    }

    public async Task<AuthResponseModel> FindBridgeWithButtonPressedAsync()
    {
        // Discovery is refreshed first so that newly found bridges are tried as well.
        await DiscoverBridgesAsync();

        foreach (var bridge in _discoveredBridges)
        {
            try
            {
                // Registration succeeds only on a bridge whose link button has been pressed. The
                // first success is returned, and the remaining bridges are not tried.
                var res = await LocalHueApi.RegisterAsync(
                    ipAddress: bridge.IpAddress,
                    appName: "calvavio-server",
                    deviceName: "windows-computer",
                    generateClientKey: false);

                return new AuthResponseModel
                {
                    Success = true,
                    BridgeId = bridge.BridgeId,
                    IpAddress = bridge.IpAddress,
                    ApiKey = res.Username,
                    ClientKey = res.StreamingClientKey
                };
            }
            catch (Exception)
            {
                // Normal – user has not pressed the button, is not in network, ...
            }
        }
        
        // Reached when no bridge accepted the registration, including when no bridges are known.
        return new AuthResponseModel() { Success = false} ;
    }
}
