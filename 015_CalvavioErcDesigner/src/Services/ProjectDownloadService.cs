/*
 * Downloads a template chosen from the catalog list to a temporary file, with a size cap, extracts
 * it into a project folder and then deletes the temporary file. The shared instance gets its
 * catalog from the configured manifest URL and reads the legacy-fallback switch from
 * configuration, while the internal constructor accepts both directly. Only entries that are in
 * the current catalog list can be downloaded, and they go through the verified-descriptor path
 * unless the entry is marked legacy and the switch allows it.
 */
using Microsoft.Extensions.Configuration;
using Calvavio.ErcBasics.Resources;
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.Services
{
    /// <summary>
    /// Provides the catalog-backed project template store and verified download operation.
    /// </summary>
    public sealed class ProjectDownloadService
    {
        /// <summary>
        /// 250 × 1024 × 1024 = 262,144,000 bytes, passed as the size cap to both download calls.
        /// </summary>
        private const long MaximumTemplateBytes = 250L * 1024L * 1024L;
        private readonly ResourceCatalogService _resources;
        private readonly bool _allowLegacyFallback;

        /// <summary>
        /// Used only by Instance, so the shared service always reflects configuration as read at
        /// first access.
        /// </summary>
        private ProjectDownloadService()
            : this(ResourceCatalogService.GetShared(RoomDirector.Instance.Configuration["Resources:ManifestUrl"]),
                RoomDirector.Instance.Configuration.GetValue<bool>("Resources:EnableLegacyFallback"))
        {
        }

        internal ProjectDownloadService(ResourceCatalogService resources, bool allowLegacyFallback)
        {
            _resources = resources ?? throw new ArgumentNullException(nameof(resources));
            _allowLegacyFallback = allowLegacyFallback;
        }

        /// <summary>
        /// Created lazily on first Instance access, and the same object is reused after that.
        /// </summary>
        private static ProjectDownloadService? instance;

        /// <summary>
        /// Gets the default catalog-backed download service.
        /// </summary>
        public static ProjectDownloadService Instance => instance ??= new ProjectDownloadService();

        /// <summary>
        /// Gets the observable catalog list, which is never null.
        /// </summary>
        public ProjectDownloadList FileList => _fileList;
        /// <summary>
        /// Starts with an empty Files list, so every download request fails the membership check
        /// until entries are present.
        /// </summary>
        private ProjectDownloadList _fileList = new() { Files = [] };

        /// <summary>
        /// Fills the catalog list with the catalog's templates that have a title and a file name.
        /// </summary>
        public async Task RefreshFileListAsync()
        {
            var snapshot = await _resources.GetTemplatesAsync();
            _fileList.Files = snapshot.Templates.Where(template => !string.IsNullOrWhiteSpace(template.Title) && !string.IsNullOrWhiteSpace(template.File?.Filename))
                .Select(template => new ProjectDownloadDescription { Id = template.Id, Title = template.Title, Description = template.Description,
                    FileName = template.File!.Filename, File = template.File, Modified = template.ModifiedAt.UtcDateTime,
                    ProjectType = Calvavio.ErcBasics.Types.ProjectType.Full,
                    IsCached = snapshot.IsCached }).ToArray();
        }

        /// <summary>
        /// Downloads a cataloged template to a temporary file and extracts it.
        /// </summary>
        /// <param name="file">A template present in the catalog list.</param>
        /// <param name="targetDirectory">The project directory to extract into.</param>
        /// <returns>A task that completes when extraction and temporary-file cleanup have finished.</returns>
        /// <exception cref="InvalidOperationException"><paramref name="file"/> lacks a verified template descriptor or is no longer in the catalog.</exception>
        public async Task DownloadAndExtractFileAsync(
            ProjectDownloadDescription file,
            string targetDirectory)
        {
            // Rejects null and any description that the list's Contains check does not find.
            if (file is null || !_fileList.Files.Contains(file))
            {
                throw new InvalidOperationException("The selected template is not in the validated catalog.");
            }
            string temporaryFile;
            // A legacy entry whose switch is off falls to the verified branch, where a null File
            // throws.
            if (file.IsLegacyFallback && _allowLegacyFallback)
            {
                temporaryFile = await _resources.DownloadLegacyTemplateAsync(file.FileName, MaximumTemplateBytes);
            }
            else
            {
                temporaryFile = file.File is null
                    ? throw new InvalidOperationException("The selected template has no verified file descriptor.")
                    : await _resources.DownloadVerifiedFileAsync(file.File, MaximumTemplateBytes);
            }
            // The finally block deletes the temporary file whether or not extraction throws. If
            // the download throws, no temporary file is recorded here.
            try { ResourceTemplateExtractor.Extract(temporaryFile, targetDirectory); }
            finally { File.Delete(temporaryFile); }
        }
    }
}
