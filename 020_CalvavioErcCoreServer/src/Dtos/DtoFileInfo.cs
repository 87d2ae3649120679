namespace Calvavio.ErcCoreServer.Dtos;

/// <summary>
/// A file stored on the core; times are Unix milliseconds (UTC).
/// </summary>
public class DtoFileInfo
{
    public string FileName { get; set; }

    public long FileLength { get; set; }

    public long CreationTimeUnixUtc { get; set; }

    public long ModifiedTimeUnixUtc { get; set; }
}
