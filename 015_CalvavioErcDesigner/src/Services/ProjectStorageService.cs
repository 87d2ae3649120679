/*
 * Stores project snapshots. Commit writes the room configuration file atomically through a
 * validation callback and can keep a timestamped history copy of the previous file. Recovery
 * snapshots go first to a folder inside the project and fall back to a per-user folder named by a
 * hash of the project path. A source.json in that per-user folder records the project path, so
 * KnownRecoveryProjects and DeleteRecovery can find the folder later. RecoveryCandidates merges
 * both folders and the autosave file, newest first. Move and delete act only on folders that
 * resolve to an immediate child of the project root, and deletion also removes the matching
 * per-user recovery folders.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Calvavio.ErcBasics;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Helpers;
using Serilog;

namespace Calvavio.ErcDesigner.Services;

/// <summary>
/// Project folder operations and durable project writes.
/// </summary>
internal sealed class ProjectStorageService
{
    /// <summary>
    /// Base folder for the hashed per-user recovery folders, fixed at construction.
    /// </summary>
    private readonly string _recoveryRoot;
    internal const string ProjectRecoveryFolder = ".calvavio-recovery";
    internal string RecoveryRoot => _recoveryRoot;

    /// <summary>Returns the project-local recovery directory.</summary>
    internal static string ProjectRecoveryDirectory(string projectPath)
        => Path.Combine(projectPath, ProjectRecoveryFolder);

    /// <summary>Creates a service using a per-user recovery location by default.</summary>
    public ProjectStorageService(string? recoveryRoot = null)
    {
        _recoveryRoot = recoveryRoot ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Calvavio", "Designer", "Recovery");
    }

    /// <summary>Returns the stable autosave path for a saved project folder.</summary>
    public static string AutoSavePath(string projectPath) => Path.Combine(projectPath,
        Path.GetFileNameWithoutExtension(BasicInfo.RoomConfigurationFileName) + "_" +
        BasicInfo.AutoSavePostfix + Path.GetExtension(BasicInfo.RoomConfigurationFileName));


    /// <summary>Creates a unique history filename with sub-millisecond timing.</summary>
    public static string UniqueHistoryPath(string projectPath, string purpose = "save")
        => Path.Combine(projectPath, BasicInfo.HistoryDir,
            $"RoomConfiguration_{DateTime.UtcNow:yyyyMMdd_HHmmss_fffffff}_{purpose}_{Guid.NewGuid():N}.erc");

    /// <summary>
    /// Uppercase hex of the SHA-256 digest, 64 characters, which is safe to use as a folder name.
    /// </summary>
    public static string ContentHash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    public string RecoveryDirectory(string projectPath)
    {
        // Uppercasing before hashing makes paths that differ only in case share one folder,
        // matching the case-insensitive comparisons elsewhere. For example, "c:\proj\a\" and
        // "C:\Proj\A" hash the same once Normalize trims the separator.
        var normalized = ProjectPathPolicy.Normalize(projectPath).ToUpperInvariant();
        return Path.Combine(_recoveryRoot, ContentHash(Encoding.UTF8.GetBytes(normalized)));
    }

    /// <summary>
    /// The caller owns the returned stream and must dispose it to release the lock. Because only
    /// reads are shared, a second AcquireWriter on the same project fails while the stream is open.
    /// </summary>
    public static FileStream AcquireWriter(string projectPath)
    {
        ProjectPathPolicy.RejectLinks(projectPath);
        return new(Path.Combine(projectPath, ".calvavio-writer.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
    }

    public void Commit(string projectPath, byte[] snapshot, string expectedFingerprint, bool backup = true)
    {
        ProjectPathPolicy.RejectLinks(projectPath);
        var target = Path.Combine(projectPath, BasicInfo.RoomConfigurationFileName);
        // The history folder is only checked for links when a backup may be written into it.
        if (backup) ProjectPathPolicy.RejectLinks(Path.Combine(projectPath, BasicInfo.HistoryDir));
        // A history copy is requested only when a target already exists, so the first save of a
        // project leaves no history file. The fingerprint is passed unchanged to AtomicFile.Write.
        AtomicFile.Write(target, s => s.Write(snapshot), Validate,
            backup && File.Exists(target) ? UniqueHistoryPath(projectPath) : null, expectedFingerprint);
    }

    /// <summary>Saves a checked recovery snapshot and prunes the oldest recovery files.</summary>
    public string SaveRecovery(string projectPath, byte[] snapshot, bool localOnly = false)
    {
        if (!localOnly)
        {
            try
            {
                // Writes to the project-local recovery folder first.
                var result = WriteRecovery(ProjectRecoveryDirectory(projectPath), snapshot);
                // A failure to update the per-user source.json is only logged, because the
                // snapshot is already written.
                try { RegisterRecovery(projectPath); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { Log.Warning(ex, "Recovery discovery metadata could not be updated"); }
                return result;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Any I/O or access failure in the project folder falls through to the per-user
                // folder below.
                Log.Warning(ex, "Project recovery unavailable; using local recovery: {Path}", projectPath);
            }
        }

        // On this path, registration errors are not caught and propagate before any snapshot is
        // written.
        RegisterRecovery(projectPath);
        return WriteRecovery(RecoveryDirectory(projectPath), snapshot);
    }

    private void RegisterRecovery(string projectPath)
    {
        var directory = RecoveryDirectory(projectPath);
        ProjectPathPolicy.RejectLinks(directory);
        Directory.CreateDirectory(directory);
        AtomicFile.WriteText(Path.Combine(directory, "source.json"),
            JsonSerializer.Serialize(new { ProjectPath = ProjectPathPolicy.Normalize(projectPath) }));
    }

    private static string WriteRecovery(string directory, byte[] snapshot)
    {
        ProjectPathPolicy.RejectLinks(directory);
        Directory.CreateDirectory(directory);
        // The UTC time down to 100 ns plus a GUID keeps two snapshots taken in the same tick from
        // colliding.
        var path = Path.Combine(directory,
            $"RoomConfiguration_{DateTime.UtcNow:yyyyMMdd_HHmmss_fffffff}_{Guid.NewGuid():N}.erc");
        AtomicFile.Write(path, s => s.Write(snapshot), Validate, null, null);
        try
        {
            // Keeps the three newest snapshots by last write time. Delete failures are ignored, so
            // more than three can remain.
            foreach (var stale in Directory.GetFiles(directory, "*.erc")
                .OrderByDescending(File.GetLastWriteTimeUtc).Skip(3))
            {
                try { File.Delete(stale); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Log.Warning(ex, "Recovery pruning skipped"); }
        return path;
    }

    public IEnumerable<string> RecoveryCandidates(string projectPath)
    {
        var autoSave = AutoSavePath(projectPath);
        var local = RecoveryDirectory(projectPath);
        var candidates = new List<string>();
        foreach (var directory in new[] { ProjectRecoveryDirectory(projectPath), local })
        {
            try
            {
                // A linked or unreadable folder is logged and skipped, so candidates from the
                // other folder are still returned.
                ProjectPathPolicy.RejectLinks(directory);
                if (Directory.Exists(directory)) candidates.AddRange(Directory.GetFiles(directory, "*.erc"));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { Log.Warning(ex, "Recovery inventory is unavailable: {Path}", directory); }
        }
        // The autosave file joins only if it exists. Sorting is deferred until the result is
        // enumerated.
        return candidates.Concat(File.Exists(autoSave) ? [autoSave] : [])
            .OrderByDescending(File.GetLastWriteTimeUtc);
    }

    /// <summary>Lists projects that still have recovery snapshots.</summary>
    public string[] KnownRecoveryProjects()
    {
        if (!Directory.Exists(_recoveryRoot)) return [];
        var projects = new List<string>();
        string[] sources;
        // Searches all nested folders, not only the immediate hashed ones.
        try { sources = Directory.GetFiles(_recoveryRoot, "source.json", SearchOption.AllDirectories); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "Recovery project inventory is unavailable: {Path}", _recoveryRoot);
            return [];
        }
        foreach (var file in sources)
        {
            try
            {
                using var json = JsonDocument.Parse(File.ReadAllText(file));
                var path = json.RootElement.GetProperty("ProjectPath").GetString();
                // A project is listed only while at least one candidate remains, which can include
                // the autosave file or project-local snapshots.
                if (!string.IsNullOrEmpty(path) && RecoveryCandidates(path).Any()) projects.Add(path);
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or KeyNotFoundException) { }
        }
        // The same project recorded in several folders is reported once, ignoring case.
        return projects.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Used as the AtomicFile validation callback. It throws InvalidDataException when either
    /// configuration section is null.
    /// </summary>
    public static void Validate(string path)
        => ValidateConfiguration(RoomConfiguration.ReadConfiguration(path, true));

    /// <summary>
    /// Copies per-user snapshots to the destination's hashed folder, then points both source.json
    /// files at the destination. The old folder stays on disk but is now attributed to the
    /// destination, so a later DeleteRecovery for the destination also removes it.
    /// </summary>
    public void RebaseRecovery(string sourceProject, string destinationProject)
    {
        var source = RecoveryDirectory(sourceProject);
        var destination = RecoveryDirectory(destinationProject);
        // Returns early when both paths hash to the same folder, such as a rename that changes
        // only letter case, or when there is nothing to copy.
        if (source.Equals(destination, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(source)) return;
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.GetFiles(source, "*.erc"))
        {
            // A snapshot that fails validation throws and stops the rebase. Earlier copies stay,
            // and neither source.json is rewritten.
            Validate(file);
            var copy = Path.Combine(destination, $"RoomConfiguration_relocated_{Guid.NewGuid():N}.erc");
            AtomicFile.Write(copy, s => s.Write(File.ReadAllBytes(file)), Validate, null, null);
            // Carries over the original time so the newest-first ordering in RecoveryCandidates
            // still holds for copies.
            File.SetLastWriteTimeUtc(copy, File.GetLastWriteTimeUtc(file));
        }
        var sourceFile = JsonSerializer.Serialize(new { ProjectPath = ProjectPathPolicy.Normalize(destinationProject) });
        AtomicFile.WriteText(Path.Combine(destination, "source.json"), sourceFile);
        AtomicFile.WriteText(Path.Combine(source, "source.json"), sourceFile);
    }

    private static void ValidateConfiguration(RoomConfiguration config)
    {
        if (config.ResourceConfiguration == null || config.LogicConfiguration == null)
            throw new InvalidDataException("The project snapshot is incomplete.");
    }

    public void CleanupHistory(string projectPath, int days)
    {
        var dir = Path.Combine(projectPath, BasicInfo.HistoryDir);
        if (!Directory.Exists(dir)) return;
        ProjectPathPolicy.RejectLinks(dir);
        // The three newest history files are always kept. Older ones are deleted once past the age
        // limit, with days clamped to 1..3650, so 0 means one day and 10000 means 3650.
        foreach (var file in Directory.GetFiles(dir, "RoomConfiguration_*.erc").OrderByDescending(File.GetLastWriteTimeUtc)
                     .Skip(3).Where(f => File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddDays(-Math.Clamp(days, 1, 3650))))
        {
            try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    public static async Task MoveProjectAsync(string projectRoot, string source, string destination)
    {
        // Only the final name is used, so each path is rebuilt under the root.
        var checkedSource = ProjectPathPolicy.GetProjectPath(projectRoot, Path.GetFileName(source));
        var checkedDestination = ProjectPathPolicy.GetProjectPath(projectRoot, Path.GetFileName(destination));
        // Comparing the rebuilt path with the normalized input rejects anything that is not an
        // immediate child of the root. For example, with root "C:\P", source "C:\Other\A" rebuilds
        // to "C:\P\A", which does not match, so it throws.
        if (!ProjectPathPolicy.IsWithin(projectRoot, checkedSource) || !ProjectPathPolicy.IsWithin(projectRoot, checkedDestination)
            || !checkedSource.Equals(ProjectPathPolicy.Normalize(source), StringComparison.OrdinalIgnoreCase)
            || !checkedDestination.Equals(ProjectPathPolicy.Normalize(destination), StringComparison.OrdinalIgnoreCase))
            throw new IOException("Project paths must remain inside the managed project location.");
        // Also refuses nested folders and links before anything is moved.
        ProjectPathPolicy.RequireDisjoint(checkedSource, checkedDestination);
        await Task.Run(() => Directory.Move(checkedSource, checkedDestination));
    }

    public async Task DeleteProjectAsync(string projectRoot, string projectPath)
    {
        var path = ProjectPathPolicy.Normalize(projectPath);
        // Makes up to ten attempts, 500 ms apart, rechecking the path before each. An IOException
        // on the tenth attempt propagates.
        for (var attempt = 0; ; attempt++)
        {
            var checkedPath = ProjectPathPolicy.GetProjectPath(projectRoot, Path.GetFileName(path));
            if (!checkedPath.Equals(path, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Project path is outside the managed location.");
            try { await Task.Run(() => Directory.Delete(checkedPath, true)); break; }
            catch (IOException) when (attempt < 9) { await Task.Delay(500); }
        }
        // Recovery data is removed only after the project folder delete succeeds.
        DeleteRecovery(projectPath);
    }

    private void DeleteRecovery(string projectPath)
    {
        // Starts from the hashed folder. Folders whose source.json names this project, including
        // ones rebased here, are added below.
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { RecoveryDirectory(projectPath) };
        if (Directory.Exists(_recoveryRoot))
        {
            ProjectPathPolicy.RejectLinks(_recoveryRoot);
            foreach (var meta in Directory.GetFiles(_recoveryRoot, "source.json", SearchOption.AllDirectories))
            {
                try
                {
                    using var json = JsonDocument.Parse(File.ReadAllText(meta));
                    // Records that lack a string ProjectPath are skipped. Only JSON and argument
                    // errors are caught, so I/O errors while reading a record propagate.
                    if (json.RootElement.TryGetProperty("ProjectPath", out var path) &&
                        path.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(path.GetString()) &&
                        ProjectPathPolicy.Normalize(path.GetString()!).Equals(ProjectPathPolicy.Normalize(projectPath),
                            StringComparison.OrdinalIgnoreCase))
                        targets.Add(Path.GetDirectoryName(meta)!);
                }
                catch (Exception ex) when (ex is JsonException or ArgumentException)
                { Log.Warning(ex, "Skipping invalid recovery record during deletion: {Path}", meta); }
            }
        }
        foreach (var recoveryDirectory in targets.Where(Directory.Exists))
        {
            // Each target must sit strictly inside the recovery root. Otherwise deletion throws,
            // possibly after some earlier folders are already gone.
            if (!ProjectPathPolicy.IsWithin(_recoveryRoot, recoveryDirectory))
                throw new IOException("Recovery deletion target is outside the recovery location.");
            ProjectPathPolicy.RejectLinks(recoveryDirectory);
            Directory.Delete(recoveryDirectory, true);
        }
    }
}
