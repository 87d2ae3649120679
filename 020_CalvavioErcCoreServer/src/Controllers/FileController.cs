using Microsoft.AspNetCore.Mvc;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcCoreServer.Dtos;
using Calvavio.ErcCoreServer.Services;

namespace Calvavio.ErcCoreServer.Controllers;

/// <summary>The room's media files per FileCategory, for the uploaded or the released configuration.</summary>
[ApiController]
[Route("api/[controller]")]
public sealed class FileController(IFileService fileService) : ExtendedControllerBase
{
    [HttpGet("GetFileInfoList")]
    [ProducesResponseType(typeof(DtoFileInfo[]), 200)]
    public IActionResult GetFileInfoList(FileCategory fileCategory, bool useReleasedConfig) =>
        Ok(fileService.GetFileInfoList(fileCategory, useReleasedConfig));

    [HttpPost("UploadFile")]
    [DisableRequestSizeLimit]
    [RequestFormLimits(MultipartBodyLengthLimit = long.MaxValue)]
    public async Task<IActionResult> UploadFile(FileCategory fileCategory, bool useReleasedConfig, long creationTimeUtc, long modifiedTimeUtc, IFormFile file)
    {
        try
        {
            await fileService.SaveFileAsync(fileCategory, useReleasedConfig, file, creationTimeUtc, modifiedTimeUtc);
            return Ok();
        }
        catch (ServiceException ex)
        {
            return GetResult(ex);
        }
    }

    [HttpPost("DeleteFiles")]
    public IActionResult DeleteFiles(FileCategory fileCategory, bool useReleasedConfig, [FromBody] string[] fileNames)
    {
        try
        {
            fileService.DeleteFiles(fileCategory, useReleasedConfig, fileNames);
            return Ok();
        }
        catch (ServiceException ex)
        {
            return GetResult(ex);
        }
    }
}
