using Calvavio.ErcBasics.Resources;
using Calvavio.ErcBasics.Types;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Calvavio.ErcBasics.Versioning
{
    /// <summary>
    /// Application-version evaluation backed by the signed, shared release catalogue.
    /// </summary>
    public sealed class VersionEvaluationService
    {
        #region Singleton
        /// <summary>
        /// Lazy with the default constructor builds the instance once, on the first access to
        /// Instance, even under concurrent access.
        /// </summary>
        private static readonly Lazy<VersionEvaluationService> Singleton =
            new Lazy<VersionEvaluationService>(() => new VersionEvaluationService());

        /// <summary>
        /// Gets the singleton instance of <see cref="VersionEvaluationService"/>.
        /// </summary>
        public static VersionEvaluationService Instance => Singleton.Value;
        #endregion

        /// <summary>
        /// Starts with one placeholder entry per ApplicationType except Unknown, with no releases.
        /// This lets versions be recorded before any catalog loads, and AdoptCatalog then carries
        /// them over.
        /// </summary>
        private ErcVersionCatalog _catalog = new ErcVersionCatalog
        {
            Apps = Enum.GetValues<ApplicationType>()
                .Where(type => type != ApplicationType.Unknown)
                .Select(type => new ErcVersionApplication { ApplicationType = type, Name = type.ToString() })
                .ToList()
        };
        /// <summary>
        /// Read by GetDocumentedDownload; false until SetIncludeBeta changes it.
        /// </summary>
        private bool _includeBeta;

        /// <summary>
        /// Gets the latest catalogue used for checks and samples.
        /// </summary>
        public ErcVersionCatalog ErcVersionCatalog => _catalog;

        /// <summary>
        /// Loads the signed release catalogue from the server and replaces the cached checks.
        /// </summary>
        public async Task RefreshVersionInfoAsync(string manifestUrl = null, bool allowLegacyFallback = false)
        {
            // Delegates to the overload, using the shared resource service for the given manifest
            // URL.
            await RefreshVersionInfoAsync(ResourceCatalogService.GetShared(manifestUrl), allowLegacyFallback);
        }

        /// <summary>
        /// Uses the application's shared resource service, including any configured mirror.
        /// </summary>
        public async Task RefreshVersionInfoAsync(ResourceCatalogService resources, bool allowLegacyFallback = false)
        {
            try
            {
                // If loading throws, nothing is adopted and the previous catalog stays in place.
                var snapshot = await resources.GetSnapshotAsync();
                UseResourceSnapshot(snapshot);
            }
            catch (ResourceUnavailableException) when (allowLegacyFallback)
            {
                // Reached only for ResourceUnavailableException and only when allowLegacyFallback
                // is true; every other failure propagates.
                var markdown = await resources.GetLegacyMetadataAsync();
                using var stream = new MemoryStream(Encoding.UTF8.GetBytes(markdown));
                var legacyCatalog = VersionMarkdownReader.LoadFromStream(stream);
                // An empty parse is rejected, so the existing catalog is not replaced by one with
                // no applications.
                if (legacyCatalog.Apps.Count == 0)
                    throw new InvalidDataException("The legacy version history is empty.");
                legacyCatalog.IsLegacyFallback = true;
                foreach (var app in legacyCatalog.Apps) app.IsLegacyFallback = true;
                AdoptCatalog(legacyCatalog);
            }
        }

        /// <summary>
        /// Applies a release catalogue that has already been loaded and verified by
        /// a startup/resource coordinator.
        /// </summary>
        public void UseResourceSnapshot(ResourceCatalogSnapshot snapshot)
        {
            AdoptCatalog(ResourceVersionCatalogAdapter.Convert(snapshot));
        }

        private void AdoptCatalog(ErcVersionCatalog next)
        {
            // Snapshots the current version of each type from the outgoing catalog; GroupBy keeps
            // the first entry, so duplicate types cannot make ToDictionary throw.
            var configured = _catalog.Apps.GroupBy(app => app.ApplicationType)
                .ToDictionary(group => group.Key, group => group.First().CurrentVersion);
            foreach (var app in next.Apps)
            {
                // Every incoming entry of a known type gets the old version; types not seen before
                // keep 0.0.0.0.
                if (configured.TryGetValue(app.ApplicationType, out var current))
                    app.CurrentVersion = current;
            }
            _catalog = next;
            // Must run after the swap, because every flag is recomputed against the new release
            // data.
            ReEvaluateAll();
        }

        /// <summary>
        /// The documented download depends on this switch, so every application is evaluated again.
        /// </summary>
        public void SetIncludeBeta(bool includeBeta)
        {
            _includeBeta = includeBeta;
            ReEvaluateAll();
        }

        /// <summary>
        /// Updates only the detected/configured application version; release data
        /// always comes from the server catalogue.
        /// </summary>
        public void EvaluateApplicationVersion(ApplicationType applicationType, string version)
        {
            // Only the first entry of that type is updated; an unknown type is ignored.
            var app = _catalog.Apps.FirstOrDefault(item => item.ApplicationType == applicationType);
            if (app == null) return;

            // Revision is negative when fewer than four parts are given, so "1.2.3" is treated
            // like unparseable input: the version resets to unknown and the flags are cleared.
            if (!Version.TryParse(version, out var parsed) || parsed.Revision < 0)
            {
                app.CurrentVersion = new Version(0, 0, 0, 0);
                app.IsDifferent = null;
                app.IsNewerAvailable = null;
                app.DependencyMismatch = null;
                EvaluateDependencies();
                return;
            }

            app.CurrentVersion = parsed;
            var latest = GetDocumentedDownload(app);
            app.IsDifferent = latest == null ? null : parsed != latest.Version;
            app.IsNewerAvailable = latest == null ? null : parsed < latest.Version;
            // Re-run for every application, because a change to the server version affects all the
            // others.
            EvaluateDependencies();
        }

        /// <summary>
        /// Resets the application to unknown, exactly like the invalid-input path of
        /// EvaluateApplicationVersion.
        /// </summary>
        public void ClearApplicationVersion(ApplicationType applicationType)
        {
            var app = _catalog.Apps.FirstOrDefault(item => item.ApplicationType == applicationType);
            if (app == null) return;
            app.CurrentVersion = new Version(0, 0, 0, 0);
            app.IsDifferent = null;
            app.IsNewerAvailable = null;
            app.DependencyMismatch = null;
            EvaluateDependencies();
        }

        /// <summary>
        /// Finds the release offered for download, used for update comparisons.
        /// Only matched documentation entries count; beta releases are skipped
        /// unless they are included.
        /// </summary>
        public ErcVersionRelease GetDocumentedDownload(ErcVersionApplication app)
        {
            // Requires the "matched" status and a download version; the result is then the history
            // entry with that exact version, or null if it is beta while betas are excluded.
            if (app.DocumentationStatus != "matched" ||
                app.AvailableDownloadVersion == null) return null;
            return app.Releases.FirstOrDefault(release =>
                release.Version == app.AvailableDownloadVersion &&
                (_includeBeta || !release.IsBeta));
        }

        /// <summary>
        /// Each known version is evaluated again; the final EvaluateDependencies call also covers
        /// the case where no version is known.
        /// </summary>
        private void ReEvaluateAll()
        {
            foreach (var app in _catalog.Apps)
            {
                if (app.CurrentVersion != new Version(0, 0, 0, 0))
                    EvaluateApplicationVersion(app.ApplicationType, app.CurrentVersion.ToString());
            }
            EvaluateDependencies();
        }

        private void EvaluateDependencies()
        {
            // Null when the catalog has no Server entry, which skips every check below.
            var server = _catalog.Apps.FirstOrDefault(app => app.ApplicationType == ApplicationType.Server)?.CurrentVersion;
            foreach (var app in _catalog.Apps.Where(item => item.ApplicationType != ApplicationType.Server))
            {
                // Reset first, so any application skipped by the conditions below ends with null.
                app.DependencyMismatch = null;
                if (server == null || server == new Version(0, 0, 0, 0) ||
                    app.CurrentVersion == new Version(0, 0, 0, 0) ||
                    app.DocumentationStatus == "platform-unspecified") continue;
                var current = app.Releases.FirstOrDefault(item => item.Version == app.CurrentVersion);
                // When the app runs exactly the documented download, the bounds come from the
                // download's compatibility block; otherwise they come from the matching history
                // release. Version.Parse throws on malformed bound text.
                var minimum = app.DocumentationStatus == "matched" &&
                    app.AvailableDownloadVersion == app.CurrentVersion
                    ? app.AvailableDownloadCompatibility?.MinVersion is { } min ? Version.Parse(min) : null
                    : current?.MinServerVersion;
                var maximum = app.DocumentationStatus == "matched" &&
                    app.AvailableDownloadVersion == app.CurrentVersion
                    ? app.AvailableDownloadCompatibility?.MaxVersion is { } max ? Version.Parse(max) : null
                    : current?.MaxServerVersion;
                if (minimum != null && maximum != null)
                    app.DependencyMismatch = CompareTriplet(server, minimum) < 0 || CompareTriplet(server, maximum) > 0;
            }
        }

        private static int CompareTriplet(Version left, Version right)
        {
            var comparison = left.Major.CompareTo(right.Major);
            if (comparison != 0) return comparison;
            comparison = left.Minor.CompareTo(right.Minor);
            return comparison != 0 ? comparison : left.Build.CompareTo(right.Build);
        }
    }
}
