/*
 * Creates a new project folder, lets the caller's initializer fill it, then names the room and
 * writes the room configuration and metadata files. On any failure the half-made folder is removed
 * and the exception is passed on.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Calvavio.ErcBasics;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcDesigner.DataModels;
using Serilog;

namespace Calvavio.ErcDesigner.Services;

internal static class ProjectCreationService
{
    internal static async Task<RoomConfiguration> CreateAsync(string root, string folder, string name, Func<string, Task<RoomConfiguration>> initialize)
    {
        var target = ProjectPathPolicy.GetProjectPath(root, folder);
        // Refusing any existing entry means the cleanup below only deletes a folder this call
        // created.
        if (Directory.Exists(target) || File.Exists(target)) throw new IOException("The project destination already exists.");
        Directory.CreateDirectory(target);
        try
        {
            var roomConfig = await initialize(target);
            roomConfig.ResourceConfiguration.RoomName = name;
            File.WriteAllBytes(Path.Combine(target, BasicInfo.RoomConfigurationFileName), roomConfig.ToFileBytes(true));
            MetadataModel.CreateFromConfiguration(roomConfig.ResourceConfiguration).WriteToJson(target);
            return roomConfig;
        }
        catch
        {
            // Cleanup logs its own errors instead of throwing, so the caller sees the original
            // exception.
            CleanupIncomplete(target);
            throw;
        }
    }

    internal static void CleanupIncomplete(string target)
    {
        try
        {
            if (!Directory.Exists(target)) return;
            // If RejectLinks throws, the recursive delete is skipped and the exception is only
            // logged.
            ProjectPathPolicy.RejectLinks(target);
            Directory.Delete(target, true);
        }
        catch (Exception ex) { Log.Warning(ex, "Could not remove incomplete new project: {Path}", target); }
    }
}
