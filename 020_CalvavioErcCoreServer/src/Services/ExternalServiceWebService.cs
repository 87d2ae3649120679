using Calvavio.ErcBasics.Types;
using Calvavio.ErcCoreServer.Dtos;
using Calvavio.ErcCoreServer.Types;

namespace Calvavio.ErcCoreServer.Services;

/// <summary>
/// What a web client of an external service device (media or audio box) reads from the core:
/// the device it serves, found by its id in the loaded resource configuration or by the numeric
/// id of its running module, and the media files of the configuration the core runs with.
/// </summary>
public class ExternalServiceWebService(ErcCoreService ercCoreService, IFileService fileService) : IExternalServiceWebService
{
    public Stream GetFile(string deviceId, string fileName)
    {
        GetModel(deviceId);
        foreach (var category in Enum.GetValues<FileCategory>())
        {
            if (fileService.GetFileInfoListCurrentConfig(category).Any(f => f.FileName == fileName))
                return fileService.GetFileCurrentConfig(category, fileName);
        }
        throw new ServiceException(ServiceResult.NotFound, "File not found: " + fileName);
    }

    public DtoExternalServiceWebModel GetModel(string deviceId)
    {
        var device = ercCoreService.ResourceConfiguration?.Devices.FirstOrDefault(d => d.Id == deviceId)
            ?? throw new ServiceException(ServiceResult.NotFound, "Device not found: " + deviceId);
        return new DtoExternalServiceWebModel { DeviceId = device.Id };
    }

    public DtoExternalServiceWebModel GetModelByNumId(int deviceNumericId)
    {
        var module = ercCoreService.GetModule(deviceNumericId)
            ?? throw new ServiceException(ServiceResult.NotFound, "Device not found: " + deviceNumericId);
        return new DtoExternalServiceWebModel { DeviceId = module.Id };
    }
}
