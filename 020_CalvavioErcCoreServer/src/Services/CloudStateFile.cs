namespace Calvavio.ErcCoreServer.Services;

/// <summary>The cloud state files (sessions, pairing, room link) of CloudAuthService.</summary>
internal static class CloudStateFile
{
    public static string? ReadText(string path) => File.Exists(path) ? File.ReadAllText(path) : null;

    public static void WriteText(string path, string text)
    {
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, text);
        File.Move(temporary, path, true);
    }

    public static void Delete(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }
}
