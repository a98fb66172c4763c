using System.Text.Json.Serialization;

namespace Sordle.Api.AniList.Models;

/// <summary>GraphQL response envelope.</summary>
public sealed class GraphQLResponse<T>
{
    /// <summary>
    /// Only data is read; a GraphQL errors array is ignored.
    /// </summary>
    [JsonPropertyName("data")] public T? Data { get; set; }
}

public sealed class PageData
{
    /// <summary>
    /// Property names are capitalized to match the GraphQL root fields Page and Media.
    /// </summary>
    [JsonPropertyName("Page")] public MediaPage? Page { get; set; }
}

public sealed class MediaData
{
    [JsonPropertyName("Media")] public AniMedia? Media { get; set; }
}

public sealed class MediaPage
{
    [JsonPropertyName("media")] public List<AniMedia> Media { get; set; } = [];
}
