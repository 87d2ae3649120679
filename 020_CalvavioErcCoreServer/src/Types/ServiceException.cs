using Calvavio.ErcCoreServer.Types;

namespace Calvavio.ErcCoreServer
{
    /// <summary>
    /// Failure of a core service call; the controllers turn <see cref="ServiceResult"/> into the
    /// HTTP status (ExtendedControllerBase.GetResult).
    /// </summary>
    public class ServiceException : Exception
    {
        public ServiceResult ServiceResult { get; }

        public ServiceException(ServiceResult serviceResult, string message) : base(message)
        {
            ServiceResult = serviceResult;
        }

        public ServiceException(ServiceResult serviceResult, string message, Exception innerException) : base(message, innerException)
        {
            ServiceResult = serviceResult;
        }
    }
}
