/*
 * Exposes one GET endpoint that checks its query values and passes a Modbus TCP connection test to
 * the injected IModbusService, returning the service's result as 200.
 */
using Microsoft.AspNetCore.Mvc; using Calvavio.ErcCoreServer.Services;
namespace Calvavio.ErcCoreServer.Controllers;
[ApiController, Route("api/[controller]")]
public sealed class ModbusController(IModbusService modbusService) : ExtendedControllerBase
{
    /// <summary>Tests a Modbus TCP connection to the given address and port.</summary>
    [HttpGet("TestConnection", Name = "TestModbusConnection")]
    [ProducesResponseType(typeof(Calvavio.ErcCoreServer.Dtos.DtoTestResult), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    public IActionResult TestConnection(string ipAddress, int port)
    {
        // Only null, empty or whitespace text is rejected; the address text itself is not parsed
        // here.
        var validIpAddress = !string.IsNullOrWhiteSpace(ipAddress);
        // Valid TCP ports are 1 to 65535, so port 0 or 70000 gets a 400 response.
        var validPort = port is >= 1 and <= 65535;
        if (!validIpAddress || !validPort)
            return BadRequest("A valid IP address and port are required.");
        return Ok(modbusService.TestConnection(ipAddress, port));
    }
}
