/*
 * Copies projects on disk. CopyProjectAsync writes a copy of one project into an empty folder:
 * every file of the project except its history and the Designer's own lock and recovery entries,
 * with the given configuration written as the copy's RoomConfiguration.erc. A file that cannot be
 * copied is reported and the copy goes on. CopyTransactionalAsync copies the whole projects folder
 * of a data location into a new one: it copies into a staging folder first and puts it in place
 * only when every file was copied and verified, so a failure leaves the destination without it.
 */
using System.IO;
using Calvavio.ErcBasics;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcDesigner.Services;

namespace Calvavio.ErcDesigner;

internal static class RoomDuplicationService
{
    private const string DesignerEntryPrefix = ".calvavio-";

    public static async Task CopyTransactionalAsync(string source, string destination)
    {
        ProjectPathPolicy.RequireDisjoint(source, destination);
        var sourceProjects = Path.Combine(source, BasicInfo.RoomsConfigDir);
        var destinationProjects = Path.Combine(destination, BasicInfo.RoomsConfigDir);
        if (Directory.Exists(destinationProjects) && Directory.EnumerateFileSystemEntries(destinationProjects).Any())
            throw new IOException("The destination already contains files. Choose an empty location.");
        if (!Directory.Exists(sourceProjects))
            return;
        Directory.CreateDirectory(destination);
        var staging = Path.Combine(destination, $"{DesignerEntryPrefix}copy-{Guid.NewGuid():N}");
        try
        {
            await Task.Run(() =>
            {
                foreach (var file in ProjectFiles(sourceProjects, skipHistory: false))
                    CopyVerified(file, Path.Combine(staging, Path.GetRelativePath(sourceProjects, file)));
            });
            if (Directory.Exists(destinationProjects))
                Directory.Delete(destinationProjects);
            Directory.Move(staging, destinationProjects);
        }
        finally
        {
            if (Directory.Exists(staging))
                try { Directory.Delete(staging, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    public static async Task<ProjectCopyResult> CopyProjectAsync(string source, string target, byte[] content, IProgress<(string Item, int Percent)> progress)
    {
        ProjectPathPolicy.RequireDisjoint(source, target);
        if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any())
            throw new IOException("The destination already contains files. Choose an empty location.");
        Directory.CreateDirectory(target);
        var result = new ProjectCopyResult();
        var configFile = Path.Combine(source, BasicInfo.RoomConfigurationFileName);
        var files = ProjectFiles(source, skipHistory: true)
            .Where(f => !string.Equals(Path.GetFullPath(f), Path.GetFullPath(configFile), StringComparison.OrdinalIgnoreCase))
            .ToArray();
        await Task.Run(() =>
        {
            for (int i = 0; i < files.Length; i++)
            {
                var relative = Path.GetRelativePath(source, files[i]);
                progress?.Report((relative, i * 100 / Math.Max(files.Length, 1)));
                var copy = Path.Combine(target, relative);
                try
                {
                    CopyVerified(files[i], copy);
                    result.CopiedFiles++;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    result.Failures.Add(new ProjectCopyException(copy, e));
                }
            }
        });
        AtomicFile.Write(Path.Combine(target, BasicInfo.RoomConfigurationFileName), s => s.Write(content), ProjectStorageService.Validate);
        progress?.Report((BasicInfo.RoomConfigurationFileName, 100));
        return result;
    }

    private static IEnumerable<string> ProjectFiles(string root, bool skipHistory)
    {
        foreach (var file in Directory.GetFiles(root))
            if (!Path.GetFileName(file).StartsWith(DesignerEntryPrefix, StringComparison.OrdinalIgnoreCase))
                yield return file;
        foreach (var directory in Directory.GetDirectories(root))
        {
            var name = Path.GetFileName(directory);
            if (name.StartsWith(DesignerEntryPrefix, StringComparison.OrdinalIgnoreCase) ||
                (skipHistory && string.Equals(name, BasicInfo.HistoryDir, StringComparison.OrdinalIgnoreCase)))
                continue;
            ProjectPathPolicy.RejectLinks(directory);
            foreach (var file in ProjectFiles(directory, skipHistory))
                yield return file;
        }
    }

    private static void CopyVerified(string source, string destination)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Copy(source, destination, false);
        if (new FileInfo(source).Length != new FileInfo(destination).Length)
            throw new IOException("A copied asset failed verification.");
        File.SetLastWriteTimeUtc(destination, File.GetLastWriteTimeUtc(source));
    }
}

internal sealed class ProjectCopyResult
{
    public int CopiedFiles { get; set; }

    public IList<ProjectCopyException> Failures { get; } = new List<ProjectCopyException>();
}

/// <summary>A file or folder of a project copy that could not be copied completely.</summary>
public sealed class ProjectCopyException : IOException
{
    public ProjectCopyException(string affectedPath, Exception innerException)
        : base(innerException.Message, innerException)
    {
        AffectedPath = affectedPath;
    }

    public string AffectedPath { get; }
}
