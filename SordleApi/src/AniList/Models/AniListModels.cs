/*
 * Defines the JSON shapes that AniList GraphQL responses are read into, plus the filter for
 * advanced searches. GraphQLResponse wraps one of the data classes, chosen by which query was
 * sent. AniMedia is shared by list and detail results, so fields the list query does not request
 * stay null or empty. The filter's JSON form also serves as the cache key for advanced searches.
 */
using System.Text.Json.Serialization;

namespace Sordle.Api.AniList.Models;

/// <summary>GraphQL response envelope.</summary>
public sealed class GraphQLResponse<T>
{
    [JsonPropertyName("data")] public T? Data { get; set; }
}

public sealed class PageData
{
    /// <summary>
    /// The capitalized names "Page", "Media" and "GenreCollection" match the root field names used
    /// in the queries.
    /// </summary>
    [JsonPropertyName("Page")] public MediaPage? Page { get; set; }
}

public sealed class MediaData
{
    [JsonPropertyName("Media")] public AniMedia? Media { get; set; }
}

public sealed class MediaPage
{
    /// <summary>
    /// Defaults to an empty list, so a page without a media array still deserializes to a usable
    /// collection.
    /// </summary>
    [JsonPropertyName("media")] public List<AniMedia> Media { get; set; } = [];
}

public sealed class GenreCollectionData
{
    [JsonPropertyName("GenreCollection")] public List<string> GenreCollection { get; set; } = [];
}

/// <summary>One anime as AniList returns it; the detail query also fills description, banner and tags.</summary>
public sealed class AniMedia
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("title")] public AniTitle? Title { get; set; }
    [JsonPropertyName("coverImage")] public AniCoverImage? CoverImage { get; set; }
    [JsonPropertyName("format")] public string? Format { get; set; }
    /// <summary>
    /// Nullable because AniList can return null for year, episode count and score.
    /// </summary>
    [JsonPropertyName("seasonYear")] public int? SeasonYear { get; set; }
    [JsonPropertyName("episodes")] public int? Episodes { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("averageScore")] public int? AverageScore { get; set; }
    /// <summary>
    /// List queries request genres too, so this is filled for both list and detail results.
    /// </summary>
    [JsonPropertyName("genres")] public List<string> Genres { get; set; } = [];
    [JsonPropertyName("description")] public string? Description { get; set; }
    [JsonPropertyName("bannerImage")] public string? BannerImage { get; set; }
    /// <summary>
    /// Stays an empty list for list results, because only the detail query requests tags.
    /// </summary>
    [JsonPropertyName("tags")] public List<AniTag> Tags { get; set; } = [];

    /// <summary>English title, then romaji, then native.</summary>
    [JsonIgnore]
    public string DisplayTitle =>
        Title?.English ?? Title?.Romaji ?? Title?.Native ?? "(untitled)";

    /// <summary>The largest cover AniList has.</summary>
    [JsonIgnore]
    public string? CoverUrl => CoverImage?.ExtraLarge ?? CoverImage?.Large;
}

public sealed class AniTitle
{
    [JsonPropertyName("romaji")] public string? Romaji { get; set; }
    [JsonPropertyName("english")] public string? English { get; set; }
    [JsonPropertyName("native")] public string? Native { get; set; }
}

public sealed class AniCoverImage
{
    [JsonPropertyName("extraLarge")] public string? ExtraLarge { get; set; }
    [JsonPropertyName("large")] public string? Large { get; set; }
    [JsonPropertyName("color")] public string? Color { get; set; }
}

public sealed class AniTag
{
    /// <summary>
    /// Defaults to an empty string so that a tag without a name still has a non-null Name.
    /// </summary>
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("category")] public string? Category { get; set; }
}

/// <summary>
/// Filters for an advanced anime search; empty lists and null values leave that filter off.
/// </summary>
public sealed class AniListMediaFilter
{
    /// <summary>
    /// Page and PerPage are always sent, even when left at their defaults of 1 and 30.
    /// </summary>
    public int Page { get; set; } = 1;
    public int PerPage { get; set; } = 30;
    public string? Search { get; set; }
    /// <summary>An AniList MediaSort value such as POPULARITY_DESC.</summary>
    public string? Sort { get; set; }
    public List<string> GenreIn { get; set; } = [];
    public List<string> GenreNotIn { get; set; } = [];
    public List<string> FormatIn { get; set; } = [];
    public List<string> StatusIn { get; set; } = [];
    public int? SeasonYear { get; set; }
    /// <summary>
    /// CachedAniListService overwrites this from the content-rating setting, so a value set by a
    /// caller is replaced when searching through the service.
    /// </summary>
    public bool IncludeAdult { get; set; }
}
