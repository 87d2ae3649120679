/*
 * Unpacks a template ZIP into a new project directory in two passes. First, all entries are
 * checked for absolute or drive paths, '..' segments, symbolic links, escapes from the staging
 * directory and a 2 GiB total. Only then are the files written to a hidden staging directory
 * beside the target. That directory is moved onto the destination in one step, and the finally
 * block deletes any staging left behind.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace Calvavio.ErcBasics.Resources;

public sealed class ResourceIntegrityException : Exception
{
    public ResourceIntegrityException(string message) : base(message) { }
}

public sealed class ResourceUnavailableException : Exception
{
    public ResourceUnavailableException(string message, Exception inner) : base(message, inner) { }
}

public static class ResourceTemplateExtractor
{
    private const long MaximumExtractedBytes = 2L * 1024 * 1024 * 1024;

    public static void Extract(string zipPath, string targetDirectory)
    {
        string destination = Path.GetFullPath(targetDirectory);
        string? parent = Path.GetDirectoryName(destination);
        if (parent == null) throw new InvalidDataException("The project target has no parent directory.");
        Directory.CreateDirectory(parent);
        // Staging beside the destination keeps the final Directory.Move on the same volume.
        string temporaryDirectory = Path.Combine(parent, ".calvavio-template-" + Guid.NewGuid().ToString("N"));
        var extractedFiles = new List<(ZipArchiveEntry Entry, string File)>();
        try
        {
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                long extractedBytes = 0;
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string relative = entry.FullName.Replace('\\', '/');
                    if (string.IsNullOrWhiteSpace(relative)) continue;
                    // The high 16 bits of ExternalAttributes hold Unix mode bits, and file type
                    // 0xA000 marks a symbolic link.
                    if (relative.StartsWith('/') || relative.Contains(':') || relative.Split('/').Any(part => part == "..") || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
                        throw new InvalidDataException("The template ZIP contains an unsafe path or link.");
                    string[] components = relative.Split('/', StringSplitOptions.RemoveEmptyEntries);
                    // The first path component is stripped: 'Template/src/a.txt' lands at
                    // staging/src/a.txt, while top-level entries such as 'readme.txt' or
                    // 'Template/' are skipped.
                    if (components.Length <= 1) continue;
                    string target = Path.GetFullPath(Path.Combine(temporaryDirectory, Path.Combine(components.Skip(1).ToArray())));
                    // Appending the separator stops a sibling path whose name merely begins with
                    // the staging directory's name from passing.
                    if (!target.StartsWith(temporaryDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("A template ZIP path escapes the project directory.");
                    if (relative.EndsWith('/')) continue;
                    // The size is summed from each entry's declared uncompressed Length, and the
                    // checked arithmetic throws OverflowException instead of wrapping.
                    extractedBytes = checked(extractedBytes + entry.Length);
                    if (extractedBytes > MaximumExtractedBytes)
                        throw new InvalidDataException("The expanded template exceeds the allowed size.");
                    // Validate the complete ZIP before publishing any files.
                    extractedFiles.Add((entry, target));
                }

                Directory.CreateDirectory(temporaryDirectory);
                foreach (var extractedFile in extractedFiles)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(extractedFile.File)!);
                    extractedFile.Entry.ExtractToFile(extractedFile.File, true);
                }

                if (Directory.Exists(destination))
                {
                    // An existing destination must still be empty.
                    var existing = new DirectoryInfo(destination);
                    // A reparse point is rejected even when it is empty, and an empty plain
                    // directory is removed so that Move can create the destination itself.
                    if ((existing.Attributes & FileAttributes.ReparsePoint) != 0 ||
                        Directory.EnumerateFileSystemEntries(destination).Any())
                        throw new IOException("A project already exists at the template destination.");
                    Directory.Delete(destination);
                }
                Directory.Move(temporaryDirectory, destination);
            }
        }
        finally
        {
            if (Directory.Exists(temporaryDirectory))
                Directory.Delete(temporaryDirectory, true);
        }
    }
}
