/*
 * Plain data types that System.Text.Json fills from a manifest and from four catalogs: releases,
 * templates, knowledge and documents. The manifest holds one descriptor per catalog, giving its
 * URL, revision, size and SHA-256. Product, template and document entries share ResourceFile for
 * their download details. ResourceCatalogSnapshot gathers the parsed manifest and all four
 * catalogs into one object, along with the raw knowledge JSON, the time of the check and a cached
 * flag.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Calvavio.ErcBasics.Resources;

/// <summary>
/// Скомпилированный Static-API manifest.json с общими контрактами каталогов.
/// </summary>
public sealed class ResourceManifest
{
    public int SchemaVersion { get; set; }
    public string Revision { get; set; } = "";

    /// <summary>
    /// Every date field in these types goes through this converter. A date missing from the JSON
    /// stays default(DateTimeOffset).
    /// </summary>
    [JsonConverter(typeof(Json.JsonLocalDateTimeConverter))]
    public DateTimeOffset UpdatedAt { get; set; }

    public ResourceCatalogDescriptor? Releases { get; set; }
    public ResourceCatalogDescriptor? Templates { get; set; }
    public ResourceCatalogDescriptor? Knowledge { get; set; }
    public ResourceCatalogDescriptor? Documents { get; set; }
    /// <summary>
    /// Kept as an unparsed JsonElement. If the field is absent, ValueKind is Undefined, so check
    /// ValueKind before reading it.
    /// </summary>
    public JsonElement Links { get; set; }
}

/// <summary>
/// Each descriptor has two nullable URL fields. Url below picks between them, so callers need not
/// know which one the JSON used.
/// </summary>
public sealed class ResourceCatalogDescriptor
{
    public string? CatalogUrl { get; set; }
    public string? IndexUrl { get; set; }
    public int SchemaVersion { get; set; }
    public string? Revision { get; set; }

    [JsonConverter(typeof(Json.JsonLocalDateTimeConverter))]
    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>
    /// Sha256 and SizeBytes are stored only as given. Nothing in these types checks them against
    /// the downloaded catalog.
    /// </summary>
    public string? Sha256 { get; set; }
    public long SizeBytes { get; set; }
    public string? SchemaUrl { get; set; }
    public string? ArticleBaseUrl { get; set; }
    public string? DownloadBaseUrl { get; set; }
    /// <summary>
    /// Computed and get-only, so deserialization never sets it. CatalogUrl wins when present:
    /// CatalogUrl null and IndexUrl "i" gives "i", and both null gives null.
    /// </summary>
    public string? Url => CatalogUrl ?? IndexUrl;
}

/// <summary>
/// Shared download record for template, product and document entries. Every field is optional here.
/// </summary>
public sealed class ResourceFile
{
    public string? Url { get; set; }
    public string? Filename { get; set; }
    public long SizeBytes { get; set; }
    public string? Sha256 { get; set; }
}

public sealed class ResourceTemplatesCatalog
{
    public int SchemaVersion { get; set; }
    public string Revision { get; set; } = "";

    [JsonConverter(typeof(Json.JsonLocalDateTimeConverter))]
    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>
    /// Starts empty, so a catalog with no "templates" field yields an empty list instead of null.
    /// </summary>
    public List<ResourceTemplate> Templates { get; set; } = [];
}

public sealed class ResourceTemplate
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string Version { get; set; } = "";

    [JsonConverter(typeof(Json.JsonLocalDateTimeConverter))]
    public DateTimeOffset ModifiedAt { get; set; }

    public string? MinimumDesignerVersion { get; set; }
    public ResourceFile? File { get; set; }
}

public sealed class ResourceReleasesCatalog
{
    public int SchemaVersion { get; set; }
    public string Revision { get; set; } = "";

    [JsonConverter(typeof(Json.JsonLocalDateTimeConverter))]
    public DateTimeOffset UpdatedAt { get; set; }

    public List<ResourceProduct> Products { get; set; } = [];
    /// <summary>
    /// Histories are a separate list from Products. HistoryId on a product is a plain string, and
    /// these types do not resolve it.
    /// </summary>
    public List<ResourceReleaseHistory> Histories { get; set; } = [];
}

public sealed class ResourceProduct
{
    public string Id { get; set; } = "";
    public string? ApplicationId { get; set; }
    public string? Platform { get; set; }
    public string? Architecture { get; set; }
    public string? HistoryId { get; set; }
    public ResourceAvailableDownload? AvailableDownload { get; set; }
    public string? DocumentationStatus { get; set; }
    public ResourceServerCompatibility? ServerCompatibility { get; set; }
}

public sealed class ResourceAvailableDownload
{
    public string? Version { get; set; }
    public ResourceFile? File { get; set; }
}

public sealed class ResourceReleaseHistory
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Platform { get; set; }
    public List<ResourceHistoricalRelease> Releases { get; set; } = [];
}

public sealed class ResourceHistoricalRelease
{
    public string? Version { get; set; }

    [JsonConverter(typeof(Json.JsonLocalDateTimeConverter))]
    public DateTimeOffset ReleasedAt { get; set; }

    public string? Channel { get; set; }
    /// <summary>
    /// Nullable with no default, unlike most lists here, so an absent field leaves it null.
    /// </summary>
    public List<string>? Notes { get; set; }
    public ResourceServerCompatibility? ServerCompatibility { get; set; }
    public string? LegacyCompatibilityText { get; set; }
}

public sealed class ResourceServerCompatibility
{
    public string? MinVersion { get; set; }
    public string? MaxVersion { get; set; }
}

public sealed class ResourceKnowledgeCatalog
{
    public int SchemaVersion { get; set; }
    public string Revision { get; set; } = "";

    [JsonConverter(typeof(Json.JsonLocalDateTimeConverter))]
    public DateTimeOffset UpdatedAt { get; set; }

    public string? Purpose { get; set; }

    [JsonConverter(typeof(Json.JsonLocalDateTimeConverter))]
    public DateTimeOffset ScannedSourceDate { get; set; }

    public List<string>? UseRules { get; set; }
    public List<ResourceKnowledgeArticle> KnowledgeBase { get; set; } = [];
    /// <summary>
    /// Raw JsonElement like Links on the manifest, so the same check on ValueKind applies.
    /// </summary>
    public JsonElement ReferralLinks { get; set; }
    public List<string>? AnswerProcedure { get; set; }
}

public sealed class ResourceKnowledgeArticle
{
    public string Title { get; set; } = "";
    public string Url { get; set; } = "";
    public List<string> Topics { get; set; } = [];
}

public sealed class ResourceDocumentsCatalog
{
    public int SchemaVersion { get; set; }
    public string Revision { get; set; } = "";

    [JsonConverter(typeof(Json.JsonLocalDateTimeConverter))]
    public DateTimeOffset UpdatedAt { get; set; }

    public List<ResourceDocument> Documents { get; set; } = [];
}

public sealed class ResourceDocument
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public ResourceFile? File { get; set; }
}

public sealed class ResourceCatalogSnapshot
{
    /// <summary>
    /// Every init property must be set in the object initializer. The null! defaults only silence
    /// nullable warnings, so an omitted catalog is null at runtime.
    /// </summary>
    public ResourceManifest Manifest { get; init; } = null!;
    public ResourceReleasesCatalog Releases { get; init; } = null!;
    public ResourceTemplatesCatalog Templates { get; init; } = null!;
    public ResourceKnowledgeCatalog Knowledge { get; init; } = null!;
    public ResourceDocumentsCatalog Documents { get; init; } = null!;
    /// <summary>
    /// Raw knowledge catalog text stored beside the parsed Knowledge object. Nothing here keeps the
    /// two in sync.
    /// </summary>
    public string KnowledgeJson { get; init; } = "";
    public DateTimeOffset CheckedAt { get; init; }
    public bool IsCached { get; init; }
}
