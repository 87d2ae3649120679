/*
 * Maps a loaded resource snapshot onto the version catalog model. Each product with one of six
 * known ids becomes one application entry, filled from the release history it references; every
 * other product is dropped. Version text is parsed into System.Version during the copy, and the
 * snapshot's cached flag is copied onto every entry.
 */
using Calvavio.ErcBasics.Resources;
using Calvavio.ErcBasics.Types;
using System.Linq;

namespace Calvavio.ErcBasics.Versioning
{
    /// <summary>
    /// Converts the server-provided release catalogue into the small application
    /// version model used by startup checks, documentation, and diagnostics.
    /// </summary>
    public static class ResourceVersionCatalogAdapter
    {
        /// <summary>
        /// Adapts one loaded resource snapshot.  Product identifiers deliberately
        /// include their platform so Windows and Raspberry Pi entries cannot be
        /// confused with architecture-specific application variants.
        /// </summary>
        public static ErcVersionCatalog Convert(ResourceCatalogSnapshot snapshot)
        {
            var catalog = new ErcVersionCatalog();
            foreach (var product in snapshot.Releases.Products)
            {
                // Only these six exact, case-sensitive ids map to a type; any other id yields
                // Unknown.
                var type = product.Id switch
                {
                    "server-windows" => ApplicationType.Server,
                    "designer-windows" => ApplicationType.Designer,
                    "gamehost-windows" => ApplicationType.GameHost,
                    "audiobox-windows" => ApplicationType.AudioBox,
                    "mediabox-windows" => ApplicationType.MediaBoxWin,
                    "mediabox-raspberry-pi" => ApplicationType.MediaBoxPi,
                    _ => ApplicationType.Unknown
                };
                // Unknown products are skipped before their history is looked up, so they can
                // never fail that lookup.
                if (type == ApplicationType.Unknown) continue;
                // Single throws when no history, or more than one, has the product's history id,
                // which aborts the whole conversion instead of skipping that product.
                var history = snapshot.Releases.Histories.Single(h => h.Id == product.HistoryId);
                // Every version string goes through Version.Parse, so a malformed value throws. A
                // missing download or compatibility block becomes null, a release is beta only
                // when its channel is exactly "beta", and null notes give an empty list of notes
                // typed "note".
                var entry = new ErcVersionApplication
                {
                    ApplicationType = type,
                    Name = history.Name,
                    AvailableDownloadVersion = product.AvailableDownload == null
                        ? null
                        : System.Version.Parse(product.AvailableDownload.Version),
                    AvailableDownloadFile = product.AvailableDownload?.File,
                    AvailableDownloadCompatibility = product.ServerCompatibility,
                    DocumentationStatus = product.DocumentationStatus,
                    IsCatalogCached = snapshot.IsCached,
                    Releases = history.Releases.Select(item => new ErcVersionRelease
                    {
                        Version = System.Version.Parse(item.Version),
                        ReleasedAt = item.ReleasedAt,
                        IsBeta = item.Channel == "beta",
                        MinServerVersion = item.ServerCompatibility == null
                            ? null : System.Version.Parse(item.ServerCompatibility.MinVersion),
                        MaxServerVersion = item.ServerCompatibility == null
                            ? null : System.Version.Parse(item.ServerCompatibility.MaxVersion),
                        Notes = (item.Notes ?? []).Select(note => new ErcVersionNote
                        {
                            Type = "note", Description = note
                        }).ToList()
                    }).ToList()
                };
                catalog.Apps.Add(entry);
            }
            return catalog;
        }
    }
}
