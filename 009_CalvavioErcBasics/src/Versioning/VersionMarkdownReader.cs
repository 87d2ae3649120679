/*
 * Parses legacy Markdown version history line by line into an ErcVersionCatalog. A "# name" line
 * starts an application, a "## version (date)" line starts a release under it, and lines starting
 * with "-" add notes to the latest release. Lines that match nothing, or that come before their
 * parent header, are ignored, but every line is kept verbatim in RawVersionText. Also declares the
 * catalog, application, release and note classes that the adapter and the evaluation service fill
 * in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcBasics.Versioning
{
    /// <summary>
    /// Parses and processes version metadata in the Calvavio Markdown format.
    /// </summary>
    public static class VersionMarkdownReader
    {
        /// <summary>
        /// Requires a space right after a single "#", so "##" release lines do not match.
        /// </summary>
        private static readonly Regex AppHeader = new(@"^# (.+)$", RegexOptions.Compiled);
        private static readonly Regex ReleaseHeader = new(
            @"^##\s+([0-9]+\.[0-9]+\.[0-9]+\.[0-9]+)\s+\(([^)]+)\)(?:\s+(beta))?(?:\s*>>\s*\[([0-9]+\.[0-9]+\.[0-9]+),\s*([0-9]+\.[0-9]+\.[0-9]+)\])?$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// The lazy match ends the type at the first "]", so "- [fix] a [b] c" gives type "fix" and
        /// description "a [b] c".
        /// </summary>
        private static readonly Regex NoteLine = new(@"^- \[(.+?)\]\s+(.+)$", RegexOptions.Compiled);

        /// <summary>
        /// Loads Calvavio version metadata from a stream and parses it into a structured catalog.
        /// </summary>
        public static ErcVersionCatalog LoadFromStream(Stream stream, System.Text.Encoding encoding = null)
        {
            var catalog = new ErcVersionCatalog();
            var rawBuilder = new System.Text.StringBuilder();
            ErcVersionApplication currentApp = null;
            ErcVersionRelease currentRelease = null;
            // Defaults to UTF-8 without a BOM; because BOM detection is on, a BOM in the stream
            // still overrides the encoding.
            encoding ??= new System.Text.UTF8Encoding(false);

            // leaveOpen keeps the caller's stream open when the reader is disposed.
            using var reader = new StreamReader(stream, encoding, true, 4096, leaveOpen: true);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // Appended before any filtering, so blank and separator lines are kept too, each
                // ending with Environment.NewLine.
                rawBuilder.AppendLine(line);
                var trimmed = line.Trim();
                // Skips blank lines and lines starting with "---", which would otherwise be read
                // as notes.
                if (string.IsNullOrWhiteSpace(trimmed) || trimmed.StartsWith("---")) continue;

                if (!trimmed.StartsWith("##") && AppHeader.Match(trimmed) is { Success: true } appMatch)
                {
                    var name = appMatch.Groups[1].Value.Trim();
                    currentApp = new ErcVersionApplication { Name = name, ApplicationType = ParseApplicationType(name) };
                    catalog.Apps.Add(currentApp);
                    // Clearing the release drops notes that come after an application header but
                    // before its first release header.
                    currentRelease = null;
                    continue;
                }

                // A release header before any application header matches nothing else and is
                // ignored.
                if (ReleaseHeader.Match(trimmed) is { Success: true } releaseMatch && currentApp != null)
                {
                    // The regex guarantees four numeric parts, but a part too large for an int
                    // still fails to parse and becomes 0.0.0.0.
                    if (!Version.TryParse(releaseMatch.Groups[1].Value, out var version))
                        version = new Version(0, 0, 0, 0);
                    // An unparseable date becomes DateTimeOffset.MinValue instead of failing the
                    // line.
                    var releaseDate = TryParseDate(releaseMatch.Groups[2].Value.Trim(), out var dto)
                        ? dto
                        : DateTimeOffset.MinValue;
                    var isBeta = !string.IsNullOrWhiteSpace(releaseMatch.Groups[3].Value);
                    Version min = null, max = null;
                    // Bounds are kept only when both are present; each one that fails to parse
                    // stays null.
                    if (!string.IsNullOrWhiteSpace(releaseMatch.Groups[4].Value) &&
                        !string.IsNullOrWhiteSpace(releaseMatch.Groups[5].Value))
                    {
                        Version.TryParse(releaseMatch.Groups[4].Value, out min);
                        Version.TryParse(releaseMatch.Groups[5].Value, out max);
                    }
                    currentRelease = new ErcVersionRelease
                    {
                        Version = version,
                        ReleasedAt = releaseDate,
                        IsBeta = isBeta,
                        MinServerVersion = min,
                        MaxServerVersion = max
                    };
                    currentApp.Releases.Add(currentRelease);
                    continue;
                }

                // A dash line that does not match NoteLine is stored whole with type "unknown", so
                // "- plain" keeps its leading dash. Dash lines before any release are ignored.
                if (trimmed.StartsWith('-') && currentRelease != null)
                {
                    if (NoteLine.Match(trimmed) is { Success: true } noteMatch)
                        currentRelease.Notes.Add(new ErcVersionNote
                        {
                            Type = noteMatch.Groups[1].Value.Trim(),
                            Description = noteMatch.Groups[2].Value.Trim()
                        });
                    else
                        currentRelease.Notes.Add(new ErcVersionNote { Type = "unknown", Description = trimmed });
                }
            }

            // Set once, after the whole stream has been read.
            catalog.RawVersionText = rawBuilder.ToString();
            return catalog;
        }

        private static bool TryParseDate(string input, out DateTimeOffset dto)
        {
            // A string without an offset is assumed to be UTC, and every result is converted to
            // UTC.
            string[] formats =
            {
                "yyyy-MM-dd",
                "yyyy-MM-ddTHH:mm:ssZ",
                "yyyy-MM-ddTHH:mm:ss",
                "yyyy-MM-ddTHH:mm:ss.fffZ",
                "yyyy-MM-ddTHH:mm:ss.fff"
            };
            if (DateTimeOffset.TryParseExact(
                    input,
                    formats,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out dto))
                return true;
            // Used only when no exact format matches, so looser invariant-culture forms are still
            // accepted.
            return DateTimeOffset.TryParse(
                input,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out dto);
        }

        private static ApplicationType ParseApplicationType(string name)
        {
            // Lowercases the name and removes spaces, then checks substrings in a fixed order
            // where the first hit wins; for example "Game Host Server" becomes Server, and
            // "MediaBox Windows Pi" becomes MediaBoxWin.
            var normalized = name.ToLowerInvariant().Replace(" ", "");
            if (normalized.Contains("server")) return ApplicationType.Server;
            if (normalized.Contains("designer")) return ApplicationType.Designer;
            if (normalized.Contains("gamehost")) return ApplicationType.GameHost;
            if (normalized.Contains("game") && normalized.Contains("host")) return ApplicationType.GameHost;
            if (normalized.Contains("audiobox")) return ApplicationType.AudioBox;
            if (normalized.Contains("mediaboxwin") || normalized.Contains("mediaboxwindows") ||
                (normalized.Contains("mediabox") && normalized.Contains("win"))) return ApplicationType.MediaBoxWin;
            if (normalized.Contains("mediaboxpi") || normalized.Contains("mediaboxraspi") ||
                (normalized.Contains("mediabox") && normalized.Contains("pi"))) return ApplicationType.MediaBoxPi;
            // Unknown entries are still added to the catalog, but the evaluation service never
            // looks up that type.
            return ApplicationType.Unknown;
        }
    }

    public sealed class ErcVersionCatalog
    {
        public List<ErcVersionApplication> Apps { get; set; } = new();
        public string RawVersionText { get; set; }
        public bool IsLegacyFallback { get; set; }
    }

    public sealed class ErcVersionApplication
    {
        public ApplicationType ApplicationType { get; set; }
        public string Name { get; set; }
        public List<ErcVersionRelease> Releases { get; set; } = new();
        public Version CurrentVersion { get; set; } = new(0, 0, 0, 0);

        /// <summary>Version of the release currently offered for download.</summary>
        public Version AvailableDownloadVersion { get; set; }
        public Calvavio.ErcBasics.Resources.ResourceFile AvailableDownloadFile { get; set; }
        public Calvavio.ErcBasics.Resources.ResourceServerCompatibility AvailableDownloadCompatibility { get; set; }
        /// <summary>
        /// The evaluation service compares this against "matched" and "platform-unspecified".
        /// </summary>
        public string DocumentationStatus { get; set; }
        public bool IsCatalogCached { get; set; }
        public bool IsLegacyFallback { get; set; }

        /// <summary>
        /// Null means the value could not be evaluated: the version is unknown, or there is no
        /// documented download or full bound pair.
        /// </summary>
        public bool? IsDifferent { get; set; }
        public bool? IsNewerAvailable { get; set; }
        public bool? DependencyMismatch { get; set; }
    }

    public sealed class ErcVersionRelease
    {
        public Version Version { get; set; } = new(0, 0, 0, 0);
        public DateTimeOffset ReleasedAt { get; set; }
        public bool IsBeta { get; set; }
        public Version MinServerVersion { get; set; }
        public Version MaxServerVersion { get; set; }
        public List<ErcVersionNote> Notes { get; set; } = new();
    }

    public sealed class ErcVersionNote
    {
        /// <summary>
        /// Used as is when a note carries no bracketed type.
        /// </summary>
        public string Type { get; set; } = "unknown";
        public string Description { get; set; } = string.Empty;
    }
}
