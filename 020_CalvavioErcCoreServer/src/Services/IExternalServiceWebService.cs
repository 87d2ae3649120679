/*
 * Declares per-device lookups: a file stream by name, and a model by string or numeric id.
 */
using Calvavio.ErcCoreServer.Dtos;

namespace Calvavio.ErcCoreServer.Services;

public interface IExternalServiceWebService
{
    Stream GetFile(string deviceId, string fileName);
    DtoExternalServiceWebModel GetModel(string deviceId);
    DtoExternalServiceWebModel GetModelByNumId(int deviceNumericId);
}
