/*
 * Writes a file by streaming content into a uniquely named temporary sibling, flushing it to disk,
 * optionally validating it and checking that the target still hashes to an expected SHA-256
 * fingerprint, and only then swapping it into place with an optional backup. Fingerprint supplies
 * those hashes, and WriteText is a UTF-8 shortcut.
 */
using System.Security.Cryptography;

namespace Calvavio.ErcBasics.Helpers;

/// <summary>Atomically replaces a file after successful validation and flushing.</summary>
public static class AtomicFile
{
    public static string Fingerprint(string path)
    {
        // A missing file gets an empty fingerprint instead of an exception.
        if (!File.Exists(path)) return string.Empty;
        using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    public static void Write(string path, Action<FileStream> write, Action<string>? validate = null, string? backupPath = null, string? expectedFingerprint = null)
    {
        path = Path.GetFullPath(path);
        string? directory = Path.GetDirectoryName(path);
        Directory.CreateDirectory(directory!);
        // The temporary file sits in the target's own directory so File.Replace and File.Move stay
        // on one volume, and the GUID keeps concurrent writers from colliding.
        string temp = Path.Combine(directory!, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { write(stream); stream.Flush(true); }
            validate?.Invoke(temp);
            if (expectedFingerprint != null && Fingerprint(path) != expectedFingerprint)
                throw new IOException("The file was changed outside Designer. Save the project to another location to keep both versions.");
            if (backupPath != null) Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(backupPath))!);
            if (File.Exists(path)) File.Replace(temp, path, backupPath);
            else File.Move(temp, path);
        }
        finally { try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

    public static void WriteText(string path, string content) => Write(path, s => { byte[] bytes = System.Text.Encoding.UTF8.GetBytes(content); s.Write(bytes); });
}
