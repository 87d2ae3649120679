using Microsoft.AspNetCore.Mvc;
using Calvavio.ErcControl.ErcBoxes;
using Calvavio.ErcCoreServer.Dtos;

namespace Calvavio.ErcCoreServer.Controllers;

/// <summary>
/// The ERC boxes found by the UdpBoxManager, and the requests to identify a box or one of its
/// nodes and to give a box a fixed IP address.
/// </summary>
[ApiController]
[Route("api/[controller]")]
public sealed class DeviceController(UdpBoxManager udpBoxManager) : ExtendedControllerBase
{
    [HttpGet("GetDiscoveredDevices")]
    [ProducesResponseType(typeof(DtoBoxInfo[]), 200)]
    public IActionResult GetDiscoveredDevices() =>
        Ok(udpBoxManager.GetDiscoveredBoxes().Select(box => new DtoBoxInfo
        {
            BoxId = box.BoxId,
            DeviceType = box.BoxType.ToString(),
            Ip = box.IPAddress?.ToString(),
            BoxInterfaceVersion = box.Version,
            IsFixedIpAddress = box.IsFixedIpAddress,
            IsIndicating = box.IsIndicating,
            NodeList = box.DiscoveredNodes.Select(node => new DtoNodeInfo
            {
                NodeId = node.NodeId,
                NodeType = node.NodeType.ToString(),
                IsIndicating = node.IsIndicating
            }).ToArray()
        }).ToArray());

    [HttpPost("IdentifyDevice")]
    public IActionResult IdentifyDevice(string boxId)
    {
        udpBoxManager.IdentifyBox(boxId);
        return Ok();
    }

    [HttpPost("StopIdentifyDevice")]
    public IActionResult StopIdentifyDevice()
    {
        udpBoxManager.StopIdentifyBoxes();
        return Ok();
    }

    [HttpPost("IdentifyNode")]
    public IActionResult IdentifyNode(string boxId, string nodeId)
    {
        udpBoxManager.IdentifyNode(boxId, nodeId);
        return Ok();
    }

    [HttpPost("StopIdentifyNode")]
    public IActionResult StopIdentifyNode(string boxId)
    {
        udpBoxManager.StopIdentifyNode(boxId);
        return Ok();
    }

    [HttpPost("SetFixedIpAddress")]
    public IActionResult SetFixedIpAddress(string boxId, string ipAddress)
    {
        if (!System.Net.IPAddress.TryParse(ipAddress, out _))
            return BadRequest(new ProblemDetails { Title = "BadRequest", Detail = "A valid IP address is required." });
        udpBoxManager.SetFixedIpAddress(boxId, ipAddress);
        return Ok();
    }
}
