/*
 * Runs a Modbus TCP connection test against the given address and port, and returns the tester's
 * success flag and message as a result object.
 */
using Calvavio.ErcControl.Modbus;
using Calvavio.ErcCoreServer.Dtos;

namespace Calvavio.ErcCoreServer.Services;

/// <summary>
/// Modbus TCP connection test for ModbusController.
/// </summary>
public class ModbusService : IModbusService
{
    public DtoTestResult TestConnection(string ipAddress, int port)
    {
        var (success, message) = ModbusTcpConnectionTester.TestConnection(ipAddress, port);
        return new DtoTestResult { Success = success, Message = message };
    }
}
