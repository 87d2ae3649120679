using Calvavio.ErcControl.PhilipsHue;
using Calvavio.ErcCoreServer.Dtos;
using Calvavio.ErcCoreServer.Types;

namespace Calvavio.ErcCoreServer.Services;

/// <summary>
/// Hue bridge set-up for the Designer over the HueBridgeManager: find the bridge whose link
/// button is pressed (and get its keys), test a key, and list a bridge's lights, rooms, zones
/// and scenes. A bridge the manager does not know gives NotFound.
/// </summary>
public class HueService(HueBridgeManager hueBridgeManager) : IHueService
{
    public async Task<DtoTestResult> TestConnectionAsync(string bridgeId, string key)
    {
        try
        {
            var (success, message) = await hueBridgeManager.TestConnectionAsync(bridgeId, key);
            return new DtoTestResult { Success = success, Message = message };
        }
        catch (HueQueryException ex)
        {
            throw ToServiceException(ex);
        }
    }

    public Task<IEnumerable<DtoHueBridgeInfo>> GetDiscoveredBridgesAsync() =>
        Task.FromResult(hueBridgeManager.GetList().Select(ToDto));

    public async Task<DtoHueBridgeInfo> GetBridgeData(string bridgeId, string key)
    {
        try
        {
            return ToDto(await hueBridgeManager.GetBridgeData(bridgeId, key));
        }
        catch (HueQueryException ex)
        {
            throw ToServiceException(ex);
        }
    }

    public async Task<DtoAuthResult> FindBridgeWithButtonPressedAsync()
    {
        var result = await hueBridgeManager.FindBridgeWithButtonPressedAsync();
        return new DtoAuthResult
        {
            Success = result.Success,
            BridgeId = result.BridgeId,
            IpAddress = result.IpAddress,
            ApiKey = result.ApiKey,
            ClientKey = result.ClientKey
        };
    }

    private static ServiceException ToServiceException(HueQueryException ex) =>
        new(ex.Error == HueErrorType.NotFound ? ServiceResult.NotFound : ServiceResult.InternalError, ex.Message, ex);

    private static DtoHueBridgeInfo ToDto(HueBridgeInfo bridge) => new()
    {
        BridgeId = bridge.BridgeId,
        Ip = bridge.IpAddress,
        Lights = bridge.Lights?.Select(ToDto).ToArray(),
        Rooms = bridge.Rooms?.Select(ToDto).ToArray(),
        Zones = bridge.Zones?.Select(ToDto).ToArray(),
        Scenes = bridge.Scenes?.Select(scene => new DtoHueSceneInfo { Id = scene.Id, Name = scene.Name }).ToArray()
    };

    private static DtoHueLightInfo ToDto(HueLightInfo light) => new()
    {
        Id = light.Id,
        Name = light.Name,
        HueType = light.HueType,
        LightType = light.LightType.ToString()
    };
}
