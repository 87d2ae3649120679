using Microsoft.AspNetCore.Mvc;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcCoreServer.Dtos;
using Calvavio.ErcCoreServer.Services;

namespace Calvavio.ErcCoreServer.Controllers;

/// <summary>
/// Lifecycle of the core: status, configuration upload and release, modules, logics, game,
/// effect sequence tests and hints (routes called by ErcCoreApi).
/// </summary>
[ApiController]
[Route("api/[controller]")]
public sealed class ErcCoreController(ErcCoreService ercCore) : ExtendedControllerBase
{
    [HttpGet("GetStatus")]
    [ProducesResponseType(typeof(DtoErcCoreStatus), 200)]
    public IActionResult GetStatus() => Ok(ercCore.GetStatus());

    [HttpGet("GetClientCompatibility")]
    [ProducesResponseType(typeof(DtoClientCompatibility), 200)]
    public IActionResult GetClientCompatibility(string applicationType, string clientVersion) =>
        Ok(ercCore.GetClientCompatibility(applicationType, clientVersion));

    [HttpPost("SetResourceConfig")]
    public IActionResult SetResourceConfig([FromBody] string resourceConfiguration) =>
        Execute(() => ercCore.SetResourceConfig(resourceConfiguration));

    [HttpPost("SetLogicConfig")]
    public Task<IActionResult> SetLogicConfig([FromBody] string logicConfiguration) =>
        ExecuteAsync(() => ercCore.SetLogicConfigAsync(logicConfiguration));

    [HttpGet("GetLogicConfig")]
    [ProducesResponseType(typeof(string), 200)]
    public IActionResult GetLogicConfig()
    {
        try
        {
            return Ok(ercCore.GetLogicConfig());
        }
        catch (ServiceException ex)
        {
            return GetResult(ex);
        }
    }

    [HttpPost("ApplyDefaultConfig")]
    public IActionResult ApplyDefaultConfig([FromBody] DtoConfiguration configuration) =>
        Execute(() => ercCore.ApplyDefaultConfig(configuration));

    [HttpPost("LoadAndStartSavedConfiguration")]
    public IActionResult LoadAndStartSavedConfiguration() => Execute(ercCore.LoadAndStartSavedConfiguration);

    [HttpPost("StartModules")]
    public IActionResult StartModules() => Execute(ercCore.StartModules);

    [HttpPost("StopModules")]
    public IActionResult StopModules() => Execute(ercCore.StopModules);

    [HttpPost("StartLogics")]
    public IActionResult StartLogics() => Execute(ercCore.StartLogics);

    [HttpPost("StopLogics")]
    public IActionResult StopLogics() => Execute(ercCore.StopLogics);

    [HttpPost("StartGame")]
    [ProducesResponseType(typeof(DtoStartGameResult), 200)]
    public async Task<IActionResult> StartGame([FromBody] string[]? confirmedOverrideIds = null)
    {
        try
        {
            return Ok(await ercCore.StartGameAsync(confirmedOverrideIds));
        }
        catch (ServiceException ex)
        {
            return GetResult(ex);
        }
    }

    [HttpPost("StopGame")]
    public IActionResult StopGame() => Execute(ercCore.StopGame);

    [HttpPost("TestCommandSequence")]
    public IActionResult TestCommandSequence(string id, int repeatCount, double repeatInterval) =>
        Execute(() => ercCore.TestCommandSequence(id, repeatCount, repeatInterval));

    [HttpPost("StopTests")]
    public Task<IActionResult> StopTests() => ExecuteAsync(ercCore.StopTestsAsync);

    [HttpPost("ShowHint")]
    public IActionResult ShowHint([FromBody] DtoHint hint) => Execute(() => ercCore.ShowHint(hint));

    private IActionResult Execute(Action call)
    {
        try
        {
            call();
            return Ok();
        }
        catch (ServiceException ex)
        {
            return GetResult(ex);
        }
    }

    private async Task<IActionResult> ExecuteAsync(Func<Task> call)
    {
        try
        {
            await call();
            return Ok();
        }
        catch (ServiceException ex)
        {
            return GetResult(ex);
        }
    }
}
