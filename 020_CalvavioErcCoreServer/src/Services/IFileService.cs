/*
 * Declares file operations per category: listing, reading, deleting and saving, each choosing the
 * released or the current configuration through a flag, while the CurrentConfig variants skip that
 * flag.
 */
using Microsoft.AspNetCore.Http;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcCoreServer.Dtos;

namespace Calvavio.ErcCoreServer.Services;

public interface IFileService
{
    void DeleteFiles(FileCategory fileCategory, bool useReleasedConfig, string[] fileNames);
    Stream GetFile(FileCategory fileCategory, bool useReleasedConfig, string fileName);
    Stream GetFileCurrentConfig(FileCategory fileCategory, string fileName);
    List<DtoFileInfo> GetFileInfoList(FileCategory fileCategory, bool useReleasedConfig);
    List<DtoFileInfo> GetFileInfoListCurrentConfig(FileCategory fileCategory);
    /// <summary>
    /// Creation and modification times come as separate long arguments next to the uploaded form
    /// file.
    /// </summary>
    Task SaveFileAsync(FileCategory fileCategory, bool useReleasedConfig, IFormFile file, long creationTimeUtc, long modifiedTimeUtc);
}
