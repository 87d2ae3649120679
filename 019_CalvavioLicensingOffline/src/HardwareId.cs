/*
 * Builds a device fingerprint string with the DeviceId library. On Windows it combines the
 * processor, motherboard, system-drive and device identifiers, and on Linux it uses CPU info,
 * motherboard, drive and product UUID. HashBuilder instead reduces any builder's string to a
 * lowercase hex SHA-256 digest.
 */
using DeviceId;
using System.Security.Cryptography;
using System.Text;

namespace Calvavio.Licensing.Offline;

internal static class HardwareId
{
    // kombinierter Builder: OS-sniff -> Windows oder Linux
    internal static string Get()
        => new DeviceIdBuilder()
            .OnWindows(w => w
                .AddProcessorId()
                .AddMotherboardSerialNumber()
                .AddSystemDriveSerialNumber()
                .AddWindowsDeviceId())
            .OnLinux(l => l
                .AddCpuInfo()
                .AddMotherboardSerialNumber()
                .AddSystemDriveSerialNumber()
                .AddProductUuid())
            .ToString();

    internal static string HashBuilder(DeviceIdBuilder builder)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString())));
}
