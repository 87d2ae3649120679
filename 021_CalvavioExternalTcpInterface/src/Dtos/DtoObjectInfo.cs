/*
 * Pairs a control name with that object's state, both as strings.
 */
namespace Calvavio.ExternalTcpInterface.Dtos
{
    public class DtoObjectInfo
    {
        public string ControlName { get; set; }
        public string ObjectState { get; set; }
    }
}
