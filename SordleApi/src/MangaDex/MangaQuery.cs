/*
 * Holds the search filters for a manga listing request and turns them into a URL query string.
 * Callers set the properties, then call ToQueryString, which writes each value as key=escaped
 * value joined by '&'. List keys ending in "[]" repeat once per item, and blank or empty filters
 * are left out, while limit, offset and order are always written.
 */
namespace Sordle.Api.MangaDex;

/// <summary>How several tags combine; And is the API's default.</summary>
public enum TagsMode
{
    And,
    Or,
}

/// <summary>
/// Search parameters for MangaDex's /manga endpoint.
/// </summary>
public sealed class MangaQuery
{
    public string Title { get; set; }
    public List<string> IncludedTagIds { get; } = [];
    public List<string> ExcludedTagIds { get; } = [];
    /// <summary>
    /// IncludedTagsMode defaults to And, the enum's first member, and ExcludedTagsMode to Or.
    /// </summary>
    public TagsMode IncludedTagsMode { get; set; }
    public TagsMode ExcludedTagsMode { get; set; } = TagsMode.Or;
    public List<string> ContentRatings { get; } = [];
    public List<string> Statuses { get; } = [];
    public List<string> Demographics { get; } = [];
    public List<string> Includes { get; } = [];
    public int Limit { get; set; } = 20;
    public int Offset { get; set; }
    public string OrderField { get; set; } = "relevance";
    public bool OrderDescending { get; set; } = true;
    public int? Year { get; set; }

    internal string ToQueryString()
    {
        var parts = new List<string>();

        // Only the value is escaped, so keys such as the order key go out as written.
        void add(string key, string value) => parts.Add(key + "=" + Uri.EscapeDataString(value));

        if (!string.IsNullOrWhiteSpace(Title))
            add("title", Title);

        foreach (var id in IncludedTagIds)
            add("includedTags[]", id);
        foreach (var id in ExcludedTagIds)
            add("excludedTags[]", id);

        // Each mode is sent only when its tag list has items, and in upper case, so Or becomes
        // "OR".
        if (IncludedTagIds.Count > 0)
            add("includedTagsMode", IncludedTagsMode.ToString().ToUpperInvariant());
        if (ExcludedTagIds.Count > 0)
            add("excludedTagsMode", ExcludedTagsMode.ToString().ToUpperInvariant());

        foreach (var r in ContentRatings)
            add("contentRating[]", r);
        foreach (var s in Statuses)
            add("status[]", s);
        foreach (var d in Demographics)
            add("publicationDemographic[]", d);
        foreach (var i in Includes)
            add("includes[]", i);

        if (Year is { } year)
            add("year", year.ToString());

        add("limit", Limit.ToString());
        add("offset", Offset.ToString());
        // With only Title = "x" set, the result is
        // "title=x&limit=20&offset=0&order[relevance]=desc".
        add("order[" + OrderField + "]", OrderDescending ? "desc" : "asc");

        return string.Join('&', parts);
    }
}
