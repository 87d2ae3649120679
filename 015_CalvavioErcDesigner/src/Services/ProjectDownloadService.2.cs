using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Calvavio.ErcBasics.Resources;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Microsoft.Extensions.Configuration;

namespace Calvavio.ErcDesigner.Services;

public sealed class ProjectDownloadService
{
    private const long MaximumTemplateBytes = 250L * 1024 * 1024;
    private readonly ResourceCatalogService _resources;
    private readonly bool _allowLegacyFallback;
    private static ProjectDownloadService instance;
    private ProjectDownloadList _fileList = new() { Files = Array.Empty<ProjectDownloadDescription>() };

    private ProjectDownloadService() : this(ResourceCatalogService.GetShared(RoomDirector.Instance.Configuration["Resources:ManifestUrl"]),
        RoomDirector.Instance.Configuration.GetValue<bool>("Resources:EnableLegacyFallback")) { }
    internal ProjectDownloadService(ResourceCatalogService resources, bool allowLegacyFallback)
    {
        _resources = resources ?? throw new System.ArgumentNullException(nameof(resources));
        _allowLegacyFallback = allowLegacyFallback;
    }
        
    public static ProjectDownloadService Instance
    {
        get
        {
            instance ??= new ProjectDownloadService();
            return instance;
        }
    }

    public ProjectDownloadList FileList => _fileList;

    public async Task RefreshFileListAsync()
    {
        var snapshot = await _resources.GetTemplatesAsync();
        FileList.Files = snapshot.Templates.Where(template => !string.IsNullOrWhiteSpace(template.Title) && !string.IsNullOrWhiteSpace(template.File.Filename))
            .Select(template => new ProjectDownloadDescription { Id = template.Id, Title = template.Title, Description = template.Description,
                FileName = template.File.Filename, File = template.File, Modified = template.ModifiedAt.UtcDateTime,
                ProjectType = ProjectType.ProjectTypeTemplateItIot,
                IsCached = snapshot.IsCached }).ToArray();
    }

    public async Task DownloadAndExtractFileAsync(ProjectDownloadDescription file, string targetDirectory)
    {
        if (file == null || !_fileList.Files.Contains(file)) throw new InvalidOperationException("The selected template is not in the validated catalog.");
        var archive = file.IsLegacyFallback && _allowLegacyFallback
            ? await _resources.DownloadLegacyTemplateAsync(file.FileName, MaximumTemplateBytes)
            : await _resources.DownloadVerifiedFileAsync(file.File ?? throw new InvalidOperationException("The selected template has no verified file descriptor."), MaximumTemplateBytes);
        try { ResourceTemplateExtractor.Extract(archive, targetDirectory); }
        finally { File.Delete(archive); }
    }
}
