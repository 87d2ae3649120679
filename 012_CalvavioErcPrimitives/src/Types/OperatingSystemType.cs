namespace Calvavio.ErcPrimitives.Types;

/// <summary>
/// Indicates the operating system type.
/// </summary>
public enum OperatingSystemType
{
    /// <summary>
    /// Unknown operating system.
    /// </summary>
    Unknown,
    /// <summary>
    /// Windows operating system.
    /// </summary>
    Windows,
    /// <summary>
    /// Linux operating system.
    /// </summary>
    Linux
}
