using Microsoft.AspNetCore.Http;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcCoreServer.Dtos;
using Calvavio.ErcCoreServer.Types;

namespace Calvavio.ErcCoreServer.Services;

/// <summary>
/// The room's media files, one folder per FileCategory beside the uploaded (Test) and the
/// released configuration (ErcCoreService.ConfigDirectory). The file times are kept as the
/// client sent them (Unix milliseconds, UTC), so a client only sends files that changed.
/// "Current config" is the configuration the core runs with.
/// </summary>
public class FileService(ErcCoreService ercCoreService) : IFileService
{
    internal static string CategoryDirectory(FileCategory fileCategory, bool useReleasedConfig) =>
        Path.Combine(ErcCoreService.ConfigDirectory(useReleasedConfig), fileCategory.ToString());

    private static string FilePath(FileCategory fileCategory, bool useReleasedConfig, string fileName) =>
        Path.Combine(CategoryDirectory(fileCategory, useReleasedConfig), Path.GetFileName(fileName));

    public void DeleteFiles(FileCategory fileCategory, bool useReleasedConfig, string[] fileNames)
    {
        foreach (var fileName in fileNames ?? [])
        {
            var path = FilePath(fileCategory, useReleasedConfig, fileName);
            try
            {
                if (File.Exists(path))
                {
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                throw new ServiceException(ServiceResult.InternalError, "Error deleting file: " + ex.Message, ex);
            }
        }
    }

    public Stream GetFile(FileCategory fileCategory, bool useReleasedConfig, string fileName)
    {
        var path = FilePath(fileCategory, useReleasedConfig, fileName);
        if (!File.Exists(path))
            throw new ServiceException(ServiceResult.NotFound, "File not found: " + fileName);
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
    }

    public Stream GetFileCurrentConfig(FileCategory fileCategory, string fileName) =>
        GetFile(fileCategory, ercCoreService.UsingReleasedConfig, fileName);

    public List<DtoFileInfo> GetFileInfoList(FileCategory fileCategory, bool useReleasedConfig)
    {
        var directory = new DirectoryInfo(CategoryDirectory(fileCategory, useReleasedConfig));
        if (!directory.Exists)
            return [];
        return directory.EnumerateFiles().Select(file => new DtoFileInfo
        {
            FileName = file.Name,
            FileLength = file.Length,
            CreationTimeUnixUtc = new DateTimeOffset(file.CreationTimeUtc).ToUnixTimeMilliseconds(),
            ModifiedTimeUnixUtc = new DateTimeOffset(file.LastWriteTimeUtc).ToUnixTimeMilliseconds()
        }).ToList();
    }

    public List<DtoFileInfo> GetFileInfoListCurrentConfig(FileCategory fileCategory) =>
        GetFileInfoList(fileCategory, ercCoreService.UsingReleasedConfig);

    public async Task SaveFileAsync(FileCategory fileCategory, bool useReleasedConfig, IFormFile file, long creationTimeUtc, long modifiedTimeUtc)
    {
        try
        {
            Directory.CreateDirectory(CategoryDirectory(fileCategory, useReleasedConfig));
            var path = FilePath(fileCategory, useReleasedConfig, file.FileName);
            if (File.Exists(path))
            {
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
            using (var stream = new FileStream(path, FileMode.Create))
            {
                await file.CopyToAsync(stream);
            }
            File.SetCreationTimeUtc(path, DateTimeOffset.FromUnixTimeMilliseconds(creationTimeUtc).UtcDateTime);
            File.SetLastWriteTimeUtc(path, DateTimeOffset.FromUnixTimeMilliseconds(modifiedTimeUtc).UtcDateTime);
        }
        catch (Exception ex)
        {
            throw new ServiceException(ServiceResult.InternalError, "Error uploading file: " + ex.Message, ex);
        }
    }
}
