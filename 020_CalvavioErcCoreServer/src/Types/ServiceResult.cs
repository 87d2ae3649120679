/*
 * Lists four service outcomes; Success comes first, so it is the enum's default value.
 */
namespace Calvavio.ErcCoreServer.Types
{
    public enum ServiceResult
    {
        Success,
        NotFound,
        BadRequest,
        InternalError
    }
}
