/*
 * Lazily created singleton that fills one shared VersionModel from VersionEvaluationService
 * results. Init must be called first to read the manifest URL, the legacy fallback flag and the
 * minimum server version from configuration. After that, LoadVersionInfoAsync evaluates the
 * running application. The Set and Clear server methods record the connected server and its
 * compatibility state. Each of these paths ends in ProcessVersionData, which copies the current
 * catalog entries for this application and for the server into the model.
 */
using Microsoft.Extensions.Configuration;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcBasics.Versioning;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Calvavio.ErcBasicsUi.Helpers
{
    public class VersionChecker
    {
        private string _downloadUrl;
        private bool _allowLegacyFallback;
        private VersionChecker()
        {
        }

        private static VersionChecker instance;
        public static VersionChecker Instance
        {
            get
            {
                instance ??= new VersionChecker();
                return instance;
            }
        }

        public Calvavio.ErcBasicsUi.Models.VersionModel VersionModel
        {
            get
            {
                return _versionModel;
            }
        }

        /// <summary>
        /// The model is created once and mutated in place by every method here, so anyone holding
        /// the reference sees each update.
        /// </summary>
        public Calvavio.ErcBasicsUi.Models.VersionModel _versionModel = new Calvavio.ErcBasicsUi.Models.VersionModel();
        private System.Version _minServerVersion = new System.Version(0, 0, 0, 0);
        public static string GetVersion()
        {
            // The version comes from the entry assembly, so it reflects the host executable. The
            // text "Unknown version" is used when the assembly or its version is missing.
            return System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "Unknown version";
        }

        public void Init(Microsoft.Extensions.Configuration.IConfiguration configuration, ApplicationType myApplicationType)
        {
            _versionModel.ApplicationType = myApplicationType;
            var versionSection = configuration.GetSection("VersionInfo");
            _downloadUrl = configuration["Resources:ManifestUrl"];
            _allowLegacyFallback = configuration.GetValue<bool>("Resources:EnableLegacyFallback");
            if (!System.Version.TryParse(versionSection.GetValue<string>("MinServerVersion"), out _minServerVersion))
            {
                _minServerVersion = new System.Version(0, 0, 0, 0);
            }
        }

        public async Task LoadVersionInfoAsync()
        {
            try
            {
                // The catalog must be refreshed before evaluation, because ProcessVersionData
                // reads from it. Any exception is logged as a warning and not rethrown, so startup
                // continues.
                await VersionEvaluationService.Instance.RefreshVersionInfoAsync(_downloadUrl, _allowLegacyFallback);
                VersionEvaluationService.Instance.EvaluateApplicationVersion(_versionModel.ApplicationType, GetVersion());
                ProcessVersionData();
            }
            catch (System.Exception e)
            {
                Serilog.Log.Warning("Could not load version info: Exeception: {Exception}", e.Message);
            }
        }

        public void SetServerVersion(string serverVersion)
        {
            // Only the server's catalog entry is re-evaluated here. The mismatch flag and message
            // keep their previous values.
            VersionEvaluationService.Instance.EvaluateApplicationVersion(ApplicationType.Server, serverVersion);
            ProcessVersionData();
        }

        public void SetServerCompatibility(string serverVersion, bool isCompatible, string serverMismatchNotification)
        {
            VersionEvaluationService.Instance.EvaluateApplicationVersion(ApplicationType.Server, serverVersion);
            // An explicit incompatibility reported by the caller takes precedence over the
            // minimum-version check and keeps the caller's message.
            if (!isCompatible)
            {
                _versionModel.IsMismatchWithServer = true;
                _versionModel.ServerMismatchNotification = serverMismatchNotification;
            }
            else if (!IsServerVersionSupported(serverVersion))
            {
                _versionModel.IsMismatchWithServer = true;
                _versionModel.ServerMismatchNotification = $"This application requires Calvavio server version {FormatVersionTriplet(_minServerVersion)} or newer. Please upgrade the Calvavio server.";
            }
            else
            {
                _versionModel.IsMismatchWithServer = false;
                _versionModel.ServerMismatchNotification = string.Empty;
            }

            ProcessVersionData();
        }

        public void SetServerUpgradeRequired(string serverVersion)
        {
            VersionEvaluationService.Instance.EvaluateApplicationVersion(ApplicationType.Server, serverVersion);
            _versionModel.IsMismatchWithServer = true;
            _versionModel.ServerMismatchNotification = $"This version of the Calvavio server is too old for this application. Please upgrade the Calvavio server.";
            ProcessVersionData();
        }

        public void ClearServerVersion()
        {
            VersionEvaluationService.Instance.ClearApplicationVersion(ApplicationType.Server);
            // Null marks the mismatch state as unknown, which differs from false, meaning a server
            // that was checked and found compatible.
            _versionModel.IsMismatchWithServer = null;
            _versionModel.ServerMismatchNotification = string.Empty;
            ProcessVersionData();
        }

        private void ProcessVersionData()
        {
            var versionCatalog = VersionEvaluationService.Instance.ErcVersionCatalog;
            // Before the catalog has loaded, nothing is copied and the model keeps its current
            // values.
            if (versionCatalog == null)
                return;

            var erAppVersion = versionCatalog.Apps.FirstOrDefault(a => a.ApplicationType == _versionModel.ApplicationType);
            var serverApp = versionCatalog.Apps.FirstOrDefault(a => a.ApplicationType == ApplicationType.Server);
            if (erAppVersion != null)
            {
                _versionModel.ApplicationVersion = erAppVersion.CurrentVersion != null && erAppVersion.CurrentVersion != new System.Version(0, 0, 0, 0) ? erAppVersion.CurrentVersion.ToString() : string.Empty;
                _versionModel.IsNewerAppVersionAvailable = erAppVersion.IsNewerAvailable;
                // Legacy fallback takes precedence over everything else. Otherwise, for example,
                // download 1.4.0 with status "matched" from a cached catalog gives "Public
                // download: 1.4.0 (documented) — cached catalog".
                _versionModel.AvailableDownloadInfo = erAppVersion.IsLegacyFallback
                    ? "Legacy release notes (fallback; download version unverified)"
                    : erAppVersion.AvailableDownloadVersion == null
                        ? "No public download listed"
                        : $"Public download: {erAppVersion.AvailableDownloadVersion} " +
                          (erAppVersion.DocumentationStatus == "matched" ? "(documented)" : "(release notes or compatibility unknown)") +
                          (erAppVersion.IsCatalogCached ? " — cached catalog" : string.Empty);
                _versionModel.AppUpdateNotification = FormatUpdateNotification(erAppVersion);
            }
            if (serverApp != null)
            {
                _versionModel.ServerVersion = serverApp.CurrentVersion != null && serverApp.CurrentVersion != new System.Version(0, 0, 0, 0) ? serverApp.CurrentVersion.ToString() : string.Empty;
                _versionModel.IsNewerServerVersionAvailable = serverApp.IsNewerAvailable;
                _versionModel.ServerUpdateNotification = FormatUpdateNotification(serverApp);
            }
        }

        private static string FormatUpdateNotification(ErcVersionApplication application)
        {
            // No notification is built unless IsNewerAvailable is exactly true.
            if (application.IsNewerAvailable != true)
            {
                return string.Empty;
            }

            var download = VersionEvaluationService.Instance.GetDocumentedDownload(application);
            // A newer version without a documented download also produces no message, so users are
            // only told about downloads they can find. For example: "X version 1.4.0 is
            // available."
            return download == null
                ? string.Empty
                : $"{application.Name} version {download.Version} is available.";
        }

        private bool IsServerVersionSupported(string serverVersion)
        {
            if (!System.Version.TryParse(serverVersion, out var detectedVersion))
            {
                return false;
            }

            return CompareVersionTriplet(detectedVersion, _minServerVersion) >= 0;
        }

        private static string FormatVersionTriplet(System.Version version)
        {
            // The revision is shown as "x", matching the comparison below, which ignores it.
            return $"{version.Major}.{version.Minor}.{version.Build}.x";
        }

        private static int CompareVersionTriplet(System.Version left, System.Version right)
        {
            if (left.Major != right.Major) return left.Major.CompareTo(right.Major);
            if (left.Minor != right.Minor) return left.Minor.CompareTo(right.Minor);
            return left.Build.CompareTo(right.Build);
        }
    }
}
