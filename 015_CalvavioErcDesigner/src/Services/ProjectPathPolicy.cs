/*
 * Normalizes paths to their full form without a trailing separator and enforces the rules for
 * project locations, comparing paths without regard to case. A path must lie strictly inside its
 * root, and a source and destination must not overlap. No existing folder on a path or any of its
 * ancestors may be a reparse point. A folder name must be a single valid name that Windows does
 * not reserve. GetProjectPath applies the name check, the containment check and the link check in
 * that order.
 */
using System.Text.RegularExpressions;

namespace Calvavio.ErcDesigner.Services;

internal static class ProjectPathPolicy
{
    public static string Normalize(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    public static bool IsWithin(string root, string path)
    {
        var normalizedRoot = Normalize(root);
        // Adding the separator keeps a sibling from matching: with root "C:\Proj", the path
        // "C:\Projects" does not start with "C:\Proj\".
        if (!Path.EndsInDirectorySeparator(normalizedRoot)) normalizedRoot += Path.DirectorySeparatorChar;
        // A path equal to its root returns false, so a root is never within itself.
        return !Normalize(path).Equals(Normalize(root), StringComparison.OrdinalIgnoreCase)
            && Normalize(path).StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
    }

    public static void RequireDisjoint(string source, string destination)
    {
        if (Normalize(source).Equals(Normalize(destination), StringComparison.OrdinalIgnoreCase) ||
            IsWithin(source, destination) || IsWithin(destination, source))
        {
            throw new IOException("Source and destination must be separate folders; neither may contain the other.");
        }
        RejectLinks(source);
        RejectLinks(destination);
    }

    public static void RejectLinks(string path)
    {
        // Climbs from the path up to the drive root. Levels that do not exist are skipped, so a
        // folder that has not been created yet passes if its existing ancestors are regular
        // folders.
        for (var directory = new DirectoryInfo(Normalize(path)); directory is not null; directory = directory.Parent)
        {
            if (directory.Exists && directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                throw new IOException("Project operations do not support linked folders or junctions. Choose a regular folder.");
            }
        }
    }

    public static string GetProjectPath(string root, string folder)
    {
        ValidateFolderName(folder);
        var path = Normalize(Path.Combine(root, folder));
        if (!IsWithin(root, path)) throw new IOException("The project folder must remain inside the project location.");
        RejectLinks(path);
        return path;
    }

    public static void ValidateFolderName(string folder)
    {
        // The rooted-path check and the invalid-character check together reject names such as
        // "C:\x" or names containing separators.
        if (string.IsNullOrWhiteSpace(folder) || folder is "." or ".." || Path.IsPathRooted(folder) ||
            folder.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || folder.EndsWith('.') || folder.EndsWith(' '))
        {
            throw new IOException("Choose a valid folder name without trailing spaces or dots.");
        }
        // Only the text before the first dot is compared, so "con.txt" yields "con" and is
        // rejected.
        var baseName = folder.Split('.')[0];
        if (new[] { "CON", "PRN", "AUX", "NUL", "CONIN$", "CONOUT$" }.Contains(baseName, StringComparer.OrdinalIgnoreCase) ||
            Regex.IsMatch(baseName, @"^(COM|LPT)[1-9¹²³]$", RegexOptions.IgnoreCase))
        {
            throw new IOException("This folder name is reserved by Windows.");
        }
    }
}
