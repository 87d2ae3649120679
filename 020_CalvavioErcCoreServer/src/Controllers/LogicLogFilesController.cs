/*
 * Serves GET endpoints that list logic log files and read one page of a file, both through the
 * injected LogicLogFileStore. Each result is then marked with whether it is the logger's current
 * file, found by LogicLogger.IsCurrentFile with the same production flag. Both actions share one
 * wrapper that returns the read result as 200 and turns read failures into 400, 404 or 503 problem
 * responses.
 */
using Microsoft.AspNetCore.Authorization; using Microsoft.AspNetCore.Mvc; using Calvavio.ErcBasics.Dtos; using Calvavio.ErcLogics;
namespace Calvavio.ErcCoreServer.Controllers;
[ApiController, Route("api/Log/logic")]
public sealed class LogicLogFilesController(LogicLogFileStore files) : ControllerBase {
    private readonly LogicLogFileStore store = files;
    [HttpGet(Name="LogicLogFilesList"), ProducesResponseType(typeof(DtoLogicLogFile[]),200)]
    public Task<IActionResult> List(bool production=true,int? days=null,CancellationToken cancellationToken=default) => Execute(async()=>{var list=await store.ListAsync(production,days,cancellationToken);foreach(var file in list)file.IsCurrent=LogicLogger.IsCurrentFile(production,file.Id);return list;});
    [HttpGet("page",Name="LogicLogFilesReadPage"), ProducesResponseType(typeof(DtoLogicLogPage),200)]
    public Task<IActionResult> Read(string id,bool production=true,long offset=0,long? snapshotLength=null,CancellationToken cancellationToken=default) => Execute(async()=>{var page=await store.ReadPageAsync(production,id,offset,snapshotLength,cancellationToken);page.IsCurrent=LogicLogger.IsCurrentFile(production,id);return page;});
    /// <summary>
    /// FileNotFoundException and DirectoryNotFoundException derive from IOException, so their
    /// catches must come before the IOException one; otherwise a missing file would answer 503
    /// instead of 404.
    /// </summary>
    private async Task<IActionResult> Execute<T>(Func<Task<T>> read){try{return Ok(await read());}catch(ArgumentException e){return BadRequest(new ProblemDetails{Detail=e.Message});}catch(FileNotFoundException){return NotFound(new ProblemDetails{Detail="This logfile is no longer available."});}catch(DirectoryNotFoundException){return NotFound(new ProblemDetails{Detail="This logfile is no longer available."});}catch(UnauthorizedAccessException){return Problem("The Core cannot read the logfile storage.",statusCode:503);}catch(IOException){return Problem("The logfile storage is unavailable or the file changed. Refresh and try again.",statusCode:503);}}
}
