using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Calvavio.ErcControl;
using Calvavio.ErcCoreServer.Services;

namespace Calvavio.ErcCoreServer.Controllers;


/// <summary>The page the room preparers open from the Game Host's QR code: the running room's logics (none when no room runs).</summary>
[ApiExplorerSettings(IgnoreApi = true)]
public class PrepperController : Controller
{
    private readonly ErcCoreService _ercCore;

    public PrepperController(IExternalServiceWebService externalServiceWebService, ErcCoreService ercCore)
    {
        _ercCore = ercCore;
    }
    public IActionResult Index()
    {
        return View(_ercCore.ErcMode == Calvavio.ErcBasics.Types.ErcMode.Active ? _ercCore.LogicConfiguration : null);
    }
}
