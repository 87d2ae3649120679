using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Calvavio.ErcControl;
using Calvavio.ErcCoreServer.Services;

namespace Calvavio.ErcCoreServer.Controllers;


[ApiExplorerSettings(IgnoreApi = true)]
public class PrepperController : Controller
{
    public PrepperController(IExternalServiceWebService externalServiceWebService)
    {
    }
    public IActionResult Index()
    {
        return View();
    }
}
