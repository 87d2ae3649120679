/*
 * Event arguments holding one external service name, which stays null until assigned.
 */
namespace Calvavio.ErcControl.ExternalServices;

public class ClientConnectedEventArgs
{
    public string ExternalServiceName { get; set; } = null!;
}
