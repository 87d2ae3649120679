/*
 * Carries the IP address text entered for a fixed address.
 */
namespace Calvavio.ErcDesigner.ViewModels;

public class SetFixedIpAddressViewModel
{
    public string IpAddress { get; set; }
}
