/*
 * Error report DTO holding an error flag and its message text.
 */
namespace Calvavio.ExternalTcpInterface.Dtos
{
    public class DtoStatusReport
    {
        public bool InError { get; set; }
        public string ErrorMessage { get; set; }
    }
}
