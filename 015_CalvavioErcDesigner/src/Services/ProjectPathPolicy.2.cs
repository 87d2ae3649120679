/*
 * Guards folder paths used by project operations. Each path is normalized to its full form without
 * a trailing separator, and paths are compared without regard to letter case. The checks decide
 * containment, keep a source and destination apart, and refuse any existing folder on a path that
 * is a reparse point. GetProjectPath ties these together: it validates one folder name, joins it
 * to the root, confirms the result is strictly inside the root, and rejects links before returning
 * it.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace Calvavio.ErcDesigner.Services;

/// <summary>Filesystem path policy for destructive project operations.</summary>
internal static class ProjectPathPolicy
{
    public static string Normalize(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    public static bool IsWithin(string root, string path)
    {
        var normalizedRoot = Normalize(root);
        // Appending the separator stops a sibling from matching: root "C:\P" becomes "C:\P\",
        // which "C:\Projects\A" does not start with. The equality test excludes the root itself,
        // so containment is strict.
        if(!Path.EndsInDirectorySeparator(normalizedRoot)) normalizedRoot += Path.DirectorySeparatorChar;
        return !Normalize(path).Equals(Normalize(root), StringComparison.OrdinalIgnoreCase) &&
               Normalize(path).StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
    }

    public static void RequireDisjoint(string source, string destination)
    {
        if (Normalize(source).Equals(Normalize(destination), StringComparison.OrdinalIgnoreCase) ||
            IsWithin(source, destination) || IsWithin(destination, source))
            throw new IOException("Source and destination must be separate folders; neither may contain the other.");
        RejectLinks(source);
        RejectLinks(destination);
    }

    public static void RejectLinks(string path)
    {
        // Walks from the path up through every parent to the drive root, so a link in any existing
        // ancestor also fails, while levels that do not exist yet are skipped.
        for (var current = new DirectoryInfo(Normalize(path)); current != null; current = current.Parent)
            if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Project operations do not support linked folders or junctions. Choose a regular folder.");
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
        if (string.IsNullOrWhiteSpace(folder) || folder is "." or ".." || Path.IsPathRooted(folder) ||
            folder.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || folder.EndsWith('.') || folder.EndsWith(' '))
            throw new IOException("Choose a valid folder name without trailing spaces or dots.");
        // Only the text before the first dot is checked against reserved names, so "con.txt" is
        // rejected just like "CON".
        var stem = folder.Split('.')[0];
        if (new[] {"CON","PRN","AUX","NUL","CONIN$","CONOUT$"}.Contains(stem, StringComparer.OrdinalIgnoreCase) ||
            Regex.IsMatch(stem, "^(COM|LPT)[1-9¹²³]$", RegexOptions.IgnoreCase))
            throw new IOException("This folder name is reserved by Windows.");
    }
}
