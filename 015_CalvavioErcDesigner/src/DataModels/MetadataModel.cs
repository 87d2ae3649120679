using Calvavio.ErcBasics;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Helpers;
using System.Text.Json;

namespace Calvavio.ErcDesigner.DataModels;

/// <summary>
/// Contains metadata extracted from a channel configuration, used to verify
/// that automation schedules and other items created under the channel
/// configuration remain consistent with the current configuration.
/// </summary>
public class MetadataModel
{
    /// <summary>
    /// Gets or sets the name to display for the room.
    /// </summary>
    public string? RoomName { get; set; }

    /// <summary>
    /// Gets or sets the fingerprint of the room configuration file.
    /// </summary>
    /// <remarks>
    /// The fingerprint is used to verify whether the schedule configuration is still valid.
    /// If it differs from the current configuration, the schedule configuration is considered outdated and invalid.
    /// </remarks>
    public string? ConfigurationHash { get; set; }

    public static MetadataModel CreateFromConfiguration(ResourceConfiguration rcf)
        => new()
        {
            RoomName = rcf.RoomName,
        };

    public void WriteToJson(string folderPath)
    {
        var filePath = Path.Combine(folderPath, BasicInfo.MetadataFileName);
        try
        {
            ConfigurationHash = AtomicFile.Fingerprint(Path.Combine(folderPath, BasicInfo.RoomConfigurationFileName));
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            AtomicFile.WriteText(filePath, json);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error("Exception writing metadata file. Exception: {Exception}", ex.Message);
            throw;  // DO NOT CONTINUE !
        }
    }

    public static MetadataModel? ReadFromJson(string folderPath)
    {
        var filePath = Path.Combine(folderPath, BasicInfo.MetadataFileName);
        if (File.Exists(filePath))
        {
            try
            {
                var json = File.ReadAllText(filePath);
                var metadata = JsonSerializer.Deserialize<MetadataModel>(json);
                return metadata;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error("Exception reading metadata file. Exception: {Exception}", ex.Message);
            }
        }

        return null;
    }
}
