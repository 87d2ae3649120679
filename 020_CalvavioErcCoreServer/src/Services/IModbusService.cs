/*
 * Declares one synchronous connection test against an IP address and port.
 */
using Calvavio.ErcCoreServer.Dtos;

namespace Calvavio.ErcCoreServer.Services
{
    public interface IModbusService
    {
       DtoTestResult TestConnection(string ipAddress, int port);
    }
}
