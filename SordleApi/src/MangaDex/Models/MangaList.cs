using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sordle.Api.MangaDex.Models;

/// <summary>The minimal chapter shape used for aggregated chapter listings.</summary>
public sealed record AggregateChapterInfo(
    string Number,
    string Id,
    bool IsUnavailable,
    string Volume);

/// <summary>A manga plus its related resources (e.g. cover art). Cover URLs are derived.</summary>
public sealed class Manga : MangaDexEntity<MangaAttributes>
{
    /// <summary>Cover art file name relationship, served as a CDN thumbnail URL.</summary>
    [JsonIgnore]
    public string? CoverFileName =>
        Relationships.FirstOrDefault(r => r.Type == "cover_art")?.Attributes?.FileName;

    /// <summary>
    /// Built only from the manga Id and the cover_art relationship's file name; null when no cover
    /// relationship carried attributes.
    /// </summary>
    [JsonIgnore]
    public string? CoverThumbnailUrl =>
        CoverFileName is { } f ? $"https://uploads.mangadex.org/covers/{Id}/{f}.256.jpg" : null;

    /// <summary>
    /// Same path as the thumbnail, differing only in the 512 size suffix.
    /// </summary>
    [JsonIgnore]
    public string? CoverLargeUrl =>
        CoverFileName is { } f ? $"https://uploads.mangadex.org/covers/{Id}/{f}.512.jpg" : null;
}

public sealed class Chapter : MangaDexEntity<ChapterAttributes>;

public sealed class Tag : MangaDexEntity<TagAttributes>;

public sealed class UserAttributes
{
    [JsonPropertyName("username")] public string? Username { get; set; }
    [JsonPropertyName("roles")] public List<string> Roles { get; set; } = [];
}

public sealed class User : MangaDexEntity<UserAttributes>;

/// <summary>Response for GET /manga/status: mangaId -> ReadingStatus.</summary>
public sealed class MangaStatusResponse
{
    /// <summary>
    /// Held as a raw JsonElement so a non-object value (for example an empty array) does not fail
    /// deserialization.
    /// </summary>
    [JsonPropertyName("statuses")] public JsonElement Statuses { get; set; }

    /// <summary>Flatten the map into a simple dictionary, keeping only string values.</summary>
    public Dictionary<string, string?> ToDictionary()
    {
        // An absent or non-object map yields an empty dictionary, never null.
        var result = new Dictionary<string, string?>();
        if (Statuses.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in Statuses.EnumerateObject())
            {
                // Entries whose value is not a string, including JSON null, are dropped rather
                // than stored as null.
                if (prop.Value.ValueKind == JsonValueKind.String)
                {
                    // Duplicate keys keep the last value seen.
                    result[prop.Name] = prop.Value.GetString();
                }
            }
        }
        return result;
    }
}

/// <summary>Response for GET /manga/read: mangaId -> array of chapter ids read.</summary>
public sealed class ReadMarkersGroupedResponse
{
    /// <summary>
    /// Raw element for the same reason as Statuses: the shape is checked before use.
    /// </summary>
    [JsonPropertyName("data")] public JsonElement Data { get; set; }

    public Dictionary<string, IReadOnlyList<string>> ToDictionary()
    {
        var result = new Dictionary<string, IReadOnlyList<string>>();
        if (Data.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in Data.EnumerateObject())
            {
                if (prop.Value.ValueKind == JsonValueKind.Array)
                {
                    // Non-string array items are skipped, so the non-null assertion holds for
                    // every kept element.
                    result[prop.Name] = prop.Value.EnumerateArray()
                        .Where(e => e.ValueKind == JsonValueKind.String)
                        .Select(e => e.GetString()!)
                        .ToList();
                }
            }
        }
        // Manga whose value is not an array are omitted entirely, not mapped to an empty list.
        return result;
    }
}

/// <summary>Response for GET /manga/{id}/read: bare array of ids.</summary>
public sealed class ReadMarkersResponse
{
    [JsonPropertyName("data")] public List<string> Data { get; set; } = [];
}

/// <summary>
/// Sent as a request body; both lists may be empty.
/// </summary>
public sealed record ChapterReadMarkerBatch(
    [property: JsonPropertyName("chapterIdsRead")] IReadOnlyList<string> ChapterIdsRead,
    [property: JsonPropertyName("chapterIdsUnread")] IReadOnlyList<string> ChapterIdsUnread);
