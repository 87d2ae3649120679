/*
 * Base controller that maps a ServiceException to a problem response: NotFound gives 404,
 * BadRequest gives 400, and any other result gives 500, each carrying the exception message.
 */
using Microsoft.AspNetCore.Mvc;
using Calvavio.ErcCoreServer.Types;

namespace Calvavio.ErcCoreServer.Controllers
{
    public class ExtendedControllerBase : ControllerBase
    {
        /// <summary>
        /// NonAction keeps this public helper from becoming a routable endpoint in derived
        /// controllers.
        /// </summary>
        [NonAction]
        public IActionResult GetResult(ServiceException ex)
        {
            return (ex.ServiceResult) switch
            {
                ServiceResult.NotFound => NotFound(new ProblemDetails { Title = "NotFound", Detail = ex.Message }),
                ServiceResult.BadRequest => BadRequest(new ProblemDetails { Title = "BadRequest", Detail = ex.Message }),
                _ => Problem(ex.Message, statusCode: 500),
            };
        }
    }
}
