namespace Calvavio.Cloud.Common;

/// <summary>
/// Name of the physical device fingerprint (version 2) a Core reports alongside its hardware ID;
/// the client announces it with <see cref="DeviceApiCapabilities.PhysicalDeviceFingerprint"/>.
/// </summary>
public static class PhysicalDeviceFingerprintV2
{
}
