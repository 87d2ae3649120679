/*
 * Describes one downloadable project file and a list of such files, with flags marking entries
 * served from a cache or from a legacy fallback.
 */
using Calvavio.ErcBasics.Resources;
using Calvavio.ErcBasics.Types;
using System.Text.Json.Serialization;

namespace Calvavio.ErcDesigner.DataModels;

public class ProjectDownloadDescription
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Serialized in JSON as the enum member's name rather than its number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ProjectType ProjectType { get; set; }
    public DateTime Modified { get; set; }
    public ResourceFile File { get; set; }
    public bool IsCached { get; set; }
    public bool IsLegacyFallback { get; set; }
    /// <summary>
    /// Legacy fallback takes precedence: a title "Demo" with both flags set shows "Demo (legacy
    /// fallback)".
    /// </summary>
    public string DisplayTitle => IsLegacyFallback ? $"{Title} (legacy fallback)" : IsCached ? $"{Title} (cached)" : Title;
}

public class ProjectDownloadList
{
    public ProjectDownloadDescription[] Files { get; set; }
    public bool IsCached { get; set; }
    public bool IsLegacyFallback { get; set; }
}
