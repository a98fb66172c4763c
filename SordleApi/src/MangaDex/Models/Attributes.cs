/*
 * Holds the attribute payloads of MangaDex title, chapter and tag resources as System.Text.Json
 * reads them. Localized text arrives as dictionaries keyed by language code. The display helpers
 * choose English first, then whichever value the dictionary enumerates first, and a placeholder
 * when the dictionary is empty.
 */
using System.Text.Json.Serialization;

namespace Sordle.Api.MangaDex.Models;

/// <summary>A MangaDex title, flattened for stable wire/JSON contracts.</summary>
public sealed class MangaAttributes
{
    /// <summary>
    /// Maps a language code to text. altTitles is a list of such maps, each usually holding one
    /// language.
    /// </summary>
    [JsonPropertyName("title")] public Dictionary<string, string> Title { get; set; } = [];
    [JsonPropertyName("altTitles")] public List<Dictionary<string, string>> AltTitles { get; set; } = [];
    [JsonPropertyName("description")] public Dictionary<string, string> Description { get; set; } = [];

    [JsonPropertyName("status")] public string? Status { get; set; }           // ongoing | completed | hiatus | cancelled
    [JsonPropertyName("year")] public int? Year { get; set; }
    [JsonPropertyName("contentRating")] public string? ContentRating { get; set; } // safe | suggestive | erotica | pornographic
    [JsonPropertyName("tags")] public List<Tag> Tags { get; set; } = [];

    [JsonPropertyName("lastChapter")] public string? LastChapter { get; set; }
    [JsonPropertyName("originalLanguage")] public string? OriginalLanguage { get; set; }
    /// <summary>
    /// Parsed into DateTimeOffset, so the offset in the timestamp is preserved.
    /// </summary>
    [JsonPropertyName("updatedAt")] public DateTimeOffset? UpdatedAt { get; set; }

    /// <summary>English title, falling back to any available.</summary>
    [JsonIgnore]
    public string DisplayTitle =>
        Title.TryGetValue("en", out var en) ? en : Title.Values.FirstOrDefault() ?? "(untitled)";

    /// <summary>
    /// The conditional applies ?? only to the fallback branch. With {"ja": "x"} this gives "x", and
    /// with an empty dictionary it gives "".
    /// </summary>
    [JsonIgnore]
    public string DisplayDescription =>
        Description.TryGetValue("en", out var en) ? en : Description.Values.FirstOrDefault() ?? "";
}

public sealed class ChapterAttributes
{
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("volume")] public string? Volume { get; set; }
    [JsonPropertyName("chapter")] public string? Chapter { get; set; }

    [JsonPropertyName("translatedLanguage")] public string? TranslatedLanguage { get; set; }
    /// <summary>
    /// Defaults to 0 when the field is absent.
    /// </summary>
    [JsonPropertyName("pages")] public int Pages { get; set; }
    [JsonPropertyName("externalUrl")] public string? ExternalUrl { get; set; }
    [JsonPropertyName("isUnavailable")] public bool IsUnavailable { get; set; }

    [JsonPropertyName("publishAt")] public DateTimeOffset? PublishAt { get; set; }
    [JsonPropertyName("readableAt")] public DateTimeOffset? ReadableAt { get; set; }
}

public sealed class TagAttributes
{
    [JsonPropertyName("name")] public Dictionary<string, string> Name { get; set; } = [];
    [JsonPropertyName("group")] public string? Group { get; set; } // genre | theme | format | content
    /// <summary>
    /// Uses the same English-first fallback as the title. A tag with no names shows as "(unnamed)".
    /// </summary>
    [JsonIgnore] public string DisplayName => Name.TryGetValue("en", out var en) ? en : Name.Values.FirstOrDefault() ?? "(unnamed)";
}
