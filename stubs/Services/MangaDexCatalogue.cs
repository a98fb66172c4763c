// Stand-in for the MangaDex API: the catalogue data (data/mangadex.json) and the JSON shapes the
// API answers with, shared by the catalogue and the account calls.
using System.Globalization;
using System.Text.Json;

namespace Sordle.Stubs;

internal sealed record MdTag(string Id, string Name, string Group);

internal sealed record MdCover(string Id, string FileName);

internal sealed record MdManga(
    string Id, Dictionary<string, string> Title, List<Dictionary<string, string>> AltTitles,
    Dictionary<string, string> Description, string Status, int? Year, string ContentRating,
    string? PublicationDemographic, string OriginalLanguage, string? LastChapter, List<string> Tags,
    MdCover Cover, int FollowedCount, double Rating, DateTimeOffset CreatedAt);

internal sealed record MdChapter(
    string Id, string Manga, string? Volume, string? Chapter, string? Title, string TranslatedLanguage,
    DateTimeOffset PublishAt, string? ExternalUrl, bool IsUnavailable, string Hash, List<string> Pages);

/// <summary>The stand-in's MangaDex titles, tags and chapters, and their API shapes.</summary>
internal sealed record MangaDexCatalogue(List<MdTag> Tags, List<MdManga> Manga, List<MdChapter> Chapters)
{
    public static readonly MangaDexCatalogue Data =
        JsonSerializer.Deserialize<MangaDexCatalogue>(StubServer.ReadData("mangadex.json"), JsonSerializerOptions.Web)!;

    public MdManga? FindManga(string id) => Manga.FirstOrDefault(m => m.Id == id);

    public IEnumerable<MdChapter> ChaptersOf(string mangaId) => Chapters.Where(c => c.Manga == mangaId);

    /// <summary>When the title's newest chapter went up (MangaDex's latestUploadedChapter order).</summary>
    public DateTimeOffset? LatestUpload(MdManga m) => ChaptersOf(m.Id).Max(c => (DateTimeOffset?)c.PublishAt);

    public object TagJson(MdTag t) => new
    {
        id = t.Id,
        type = "tag",
        attributes = new { name = new Dictionary<string, string> { ["en"] = t.Name }, group = t.Group, version = 1 },
        relationships = Array.Empty<object>(),
    };

    /// <summary>A title; its cover_art relationship carries the file name only when asked for.</summary>
    public object MangaJson(MdManga m, bool withCover) => new
    {
        id = m.Id,
        type = "manga",
        attributes = new
        {
            title = m.Title,
            altTitles = m.AltTitles,
            description = m.Description,
            originalLanguage = m.OriginalLanguage,
            lastChapter = m.LastChapter,
            publicationDemographic = m.PublicationDemographic,
            status = m.Status,
            year = m.Year,
            contentRating = m.ContentRating,
            tags = m.Tags.Select(id => TagJson(Tags.First(t => t.Id == id))),
            createdAt = m.CreatedAt,
            updatedAt = LatestUpload(m) ?? m.CreatedAt,
        },
        relationships = new object[]
        {
            withCover
                ? new { id = m.Cover.Id, type = "cover_art", attributes = (object)new { fileName = m.Cover.FileName } }
                : new { id = m.Cover.Id, type = "cover_art" },
        },
    };

    /// <summary>
    /// All four times carry publishAt, and the only relationship is the manga, whereas MangaDex
    /// keeps separate times and also links the scanlation group and the uploader.
    /// </summary>
    public static object ChapterJson(MdChapter c) => new
    {
        id = c.Id,
        type = "chapter",
        attributes = new
        {
            volume = c.Volume,
            chapter = c.Chapter,
            title = c.Title,
            translatedLanguage = c.TranslatedLanguage,
            externalUrl = c.ExternalUrl,
            isUnavailable = c.IsUnavailable,
            publishAt = c.PublishAt,
            readableAt = c.PublishAt,
            createdAt = c.PublishAt,
            updatedAt = c.PublishAt,
            pages = c.Pages.Count,
            version = 1,
        },
        relationships = new object[] { new { id = c.Manga, type = "manga" } },
    };

    /// <summary>A page of a list: limit (default and cap given), offset and total, as MangaDex pages.</summary>
    public static IResult Collection<T>(IReadOnlyList<T> all, IQueryCollection q, int defaultLimit, int maxLimit, Func<T, object> shape)
    {
        var limit = int.TryParse(q["limit"], out var l) ? Math.Clamp(l, 0, maxLimit) : defaultLimit;
        var offset = int.TryParse(q["offset"], out var o) ? Math.Max(o, 0) : 0;
        return Results.Json(new
        {
            result = "ok",
            response = "collection",
            data = all.Skip(offset).Take(limit).Select(shape),
            limit,
            offset,
            total = all.Count,
        });
    }

    /// <summary>MangaDex's error body.</summary>
    public static IResult Error(int status, string detail) => Results.Json(
        new { result = "error", errors = new[] { new { status, title = ReasonOf(status), detail } } }, statusCode: status);

    private static string ReasonOf(int status) => status switch
    {
        400 => "Bad Request",
        401 => "Unauthorized",
        404 => "Not Found",
        _ => "Error",
    };

    /// <summary>Applies every <c>order[field]=asc|desc</c> of the query in turn; an unknown field is null.</summary>
    public static IEnumerable<T>? Order<T>(IEnumerable<T> items, IQueryCollection q, Func<string, Func<T, IComparable?>?> keyOf)
    {
        IOrderedEnumerable<T>? ordered = null;
        foreach (var (name, value) in q.Where(p => p.Key.StartsWith("order[") && p.Key.EndsWith(']')))
        {
            if (keyOf(name[6..^1]) is not { } key) return null;
            var desc = value == "desc";
            ordered = ordered is null
                ? desc ? items.OrderByDescending(key) : items.OrderBy(key)
                : desc ? ordered.ThenByDescending(key) : ordered.ThenBy(key);
        }
        return ordered ?? items;
    }

    /// <summary>A chapter or volume number for sorting; none sorts first.</summary>
    public static double? Number(string? text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : null;
}
