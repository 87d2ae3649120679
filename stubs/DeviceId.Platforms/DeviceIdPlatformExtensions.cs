// Stand-in for the Windows and Linux add-on packages of the DeviceId library (NuGet serves only
// the core package): OnWindows/OnLinux and the hardware components the licensing parts call.
// Each component reads the real value where the system exposes it and gives null where it does not.
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using DeviceId.Components;
using Microsoft.Win32;

namespace DeviceId;

public static class DeviceIdPlatformExtensions
{
    public static DeviceIdBuilder OnWindows(this DeviceIdBuilder builder, Action<WindowsDeviceIdBuilder> configure)
    {
        if (OperatingSystem.IsWindows()) configure(new WindowsDeviceIdBuilder(builder));
        return builder;
    }

    public static DeviceIdBuilder OnLinux(this DeviceIdBuilder builder, Action<LinuxDeviceIdBuilder> configure)
    {
        if (OperatingSystem.IsLinux()) configure(new LinuxDeviceIdBuilder(builder));
        return builder;
    }
}

/// <summary>Components read on Windows (registry and volume information).</summary>
public sealed class WindowsDeviceIdBuilder(DeviceIdBuilder builder)
{
    public WindowsDeviceIdBuilder AddMachineName() => Add("MachineName", () => Environment.MachineName);

    public WindowsDeviceIdBuilder AddProcessorId() => Add("ProcessorId",
        () => Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "Identifier", null) as string);

    public WindowsDeviceIdBuilder AddMotherboardSerialNumber() => Add("MotherboardSerialNumber",
        () => Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardProduct", null) as string);

    public WindowsDeviceIdBuilder AddSystemDriveSerialNumber() => Add("SystemDriveSerialNumber", () =>
        GetVolumeInformationW(Path.GetPathRoot(Environment.SystemDirectory)!, null, 0, out var serial, out _, out _, null, 0)
            ? serial.ToString("X8") : null);

    public WindowsDeviceIdBuilder AddWindowsDeviceId() => Add("WindowsDeviceId",
        () => Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string);

    private WindowsDeviceIdBuilder Add(string name, Func<string?> value)
    {
        builder.AddComponent(name, new DeviceIdComponent(() => value() ?? string.Empty));
        return this;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetVolumeInformationW(string root, StringBuilder? name, int nameSize, out uint serial,
        out uint maxComponent, out uint flags, StringBuilder? fileSystem, int fileSystemSize);
}

/// <summary>Components read from /proc and /sys on Linux.</summary>
public sealed class LinuxDeviceIdBuilder(DeviceIdBuilder builder)
{
    // The clock speed lines change while the machine runs; every other line of /proc/cpuinfo is fixed.
    public LinuxDeviceIdBuilder AddCpuInfo() => Add("CPUInfo", () => Read("/proc/cpuinfo") is { } text
        ? Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n',
            text.Split('\n').Where(line => !line.StartsWith("cpu MHz", StringComparison.Ordinal))))))
        : null);

    public LinuxDeviceIdBuilder AddMotherboardSerialNumber() => Add("MotherboardSerialNumber",
        () => Read("/sys/class/dmi/id/board_serial"));

    // Serial of the disk holding the root file system (the partition's parent device).
    public LinuxDeviceIdBuilder AddSystemDriveSerialNumber() => Add("SystemDriveSerialNumber", () =>
    {
        var device = Read("/proc/self/mounts")?.Split('\n').Select(line => line.Split(' '))
            .FirstOrDefault(fields => fields.Length > 1 && fields[1] == "/")?[0];
        if (device is null || !device.StartsWith("/dev/", StringComparison.Ordinal)) return null;
        var block = new DirectoryInfo(Path.Combine("/sys/class/block", Path.GetFileName(device)));
        var disk = block.Exists && File.Exists(Path.Combine(block.FullName, "partition"))
            ? Directory.GetParent(block.ResolveLinkTarget(true)?.FullName ?? block.FullName)!.FullName
            : block.FullName;
        return Read(Path.Combine(disk, "serial")) ?? Read(Path.Combine(disk, "device", "serial"));
    });

    // Machines without DMI tables (many virtual ones) have no product UUID; the systemd machine id
    // identifies the installation there.
    public LinuxDeviceIdBuilder AddProductUuid() => Add("ProductUUID",
        () => Read("/sys/class/dmi/id/product_uuid") ?? Read("/etc/machine-id"));

    private LinuxDeviceIdBuilder Add(string name, Func<string?> value)
    {
        builder.AddComponent(name, new DeviceIdComponent(() => value() ?? string.Empty));
        return this;
    }

    private static string? Read(string path)
    {
        try
        {
            var text = File.ReadAllText(path).Trim();
            return text.Length == 0 ? null : text;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
