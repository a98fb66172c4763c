// Stand-in for the MangaDex API's catalogue calls: title search with its filters, order and paging,
// the tag list, a title's details, its chapter aggregate and feed, the at-home server lookup,
// the page images and the image-load report. Every answer is computed from data/mangadex.json and the request.
using System.Globalization;

namespace Sordle.Stubs;

public static class MangaDexStub
{
    /// <summary>What MangaDex shows when a search names no content rating.</summary>
    private static readonly string[] DefaultRatings = ["safe", "suggestive", "erotica"];

    public static void MapMangaDex(this WebApplication app)
    {
        var md = MangaDexCatalogue.Data;

        app.MapGet("/manga", (HttpRequest req) => SearchManga(md, req.Query));

        app.MapGet("/manga/tag", (HttpRequest req) => MangaDexCatalogue.Collection(md.Tags, req.Query, 100, 100, md.TagJson));

        app.MapGet("/manga/{id}", (string id, HttpRequest req) => md.FindManga(id) is { } m
            ? Results.Json(new { result = "ok", response = "entity", data = md.MangaJson(m, WithCover(req.Query)) })
            : MangaDexCatalogue.Error(404, $"Manga with ID \"{id}\" not found"));

        app.MapGet("/manga/{id}/aggregate", (string id, HttpRequest req) => md.FindManga(id) is null
            ? MangaDexCatalogue.Error(404, $"Manga with ID \"{id}\" not found")
            : Results.Json(new { result = "ok", volumes = Aggregate(InLanguages(md.ChaptersOf(id), req.Query)) }));

        app.MapGet("/manga/{id}/feed", (string id, HttpRequest req) => md.FindManga(id) is null
            ? MangaDexCatalogue.Error(404, $"Manga with ID \"{id}\" not found")
            : Feed(md.ChaptersOf(id), req.Query));

        // The base address handed out is this server itself, and dataSaver repeats the full-size
        // file names, while MangaDex gives separate data-saver files.
        app.MapGet("/at-home/server/{chapterId}", (string chapterId, HttpRequest req) =>
            md.Chapters.FirstOrDefault(c => c.Id == chapterId) is { IsUnavailable: false } c
                ? Results.Json(new
                {
                    result = "ok",
                    baseUrl = $"{req.Scheme}://{req.Host}",
                    chapter = new { hash = c.Hash, data = c.Pages, dataSaver = c.Pages },
                })
                : MangaDexCatalogue.Error(404, $"Chapter with ID \"{chapterId}\" not found"));

        // Every page listed for the hash gets the same blank PNG, whatever the chapter, whereas
        // MangaDex's image servers return the page itself.
        app.MapGet("/data/{hash}/{file}", (string hash, string file) =>
            md.Chapters.Any(c => c.Hash == hash && c.Pages.Contains(file))
                ? Results.Bytes(Png.Blank, "image/png")
                : Results.NotFound());

        // MangaDex@Home's image-load report (MangaDex:ReportUrl): samples are acknowledged only.
        app.MapPost("/report", () => Results.Ok(new { result = "ok" }));
    }

    /// <summary>Feed rules shared with the followed-titles feed: languages, publishAtSince,
    /// unavailable/external/future chapters, order and paging.</summary>
    internal static IResult Feed(IEnumerable<MdChapter> chapters, IQueryCollection q)
    {
        var now = DateTimeOffset.UtcNow;
        DateTimeOffset? since = DateTimeOffset.TryParse(q["publishAtSince"], CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var s) ? s : null;
        var hits = InLanguages(chapters, q)
            .Where(c => q["includeUnavailable"] == "1" || !c.IsUnavailable)
            .Where(c => q["includeExternalUrl"] != "0" || c.ExternalUrl is null)
            .Where(c => q["includeFuturePublishAt"] != "0" || c.PublishAt <= now)
            .Where(c => since is null || c.PublishAt >= since);
        var ordered = MangaDexCatalogue.Order(hits, q, field => field switch
        {
            "chapter" => c => MangaDexCatalogue.Number(c.Chapter),
            "volume" => c => MangaDexCatalogue.Number(c.Volume),
            "publishAt" or "readableAt" or "createdAt" or "updatedAt" => c => c.PublishAt,
            _ => null,
        });
        return ordered is null
            ? MangaDexCatalogue.Error(400, "Unknown order field")
            : MangaDexCatalogue.Collection(ordered.ToList(), q, 100, 500, MangaDexCatalogue.ChapterJson);
    }

    private static IResult SearchManga(MangaDexCatalogue md, IQueryCollection q)
    {
        var title = q["title"].ToString().Trim();
        var included = q["includedTags[]"];
        var excluded = q["excludedTags[]"];
        // Included tags combine with AND unless asked for OR; excluded ones with OR unless AND.
        var includeAll = !string.Equals(q["includedTagsMode"], "OR", StringComparison.OrdinalIgnoreCase);
        var excludeAll = string.Equals(q["excludedTagsMode"], "AND", StringComparison.OrdinalIgnoreCase);
        var ratings = q["contentRating[]"].Count > 0 ? q["contentRating[]"].ToArray() : DefaultRatings;

        // Search parameters not read here, such as authors[], originalLanguage[] or
        // availableTranslatedLanguage[], are ignored rather than applied as MangaDex applies them.
        var hits = md.Manga
            .Where(m => title.Length == 0 || Relevance(m, title) > 0)
            .Where(m => included.Count == 0 || (includeAll ? included.All(t => m.Tags.Contains(t!)) : included.Any(t => m.Tags.Contains(t!))))
            .Where(m => excluded.Count == 0 || !(excludeAll ? excluded.All(t => m.Tags.Contains(t!)) : excluded.Any(t => m.Tags.Contains(t!))))
            .Where(m => ratings.Contains(m.ContentRating))
            .Where(m => q["status[]"].Count == 0 || q["status[]"].Contains(m.Status))
            .Where(m => q["publicationDemographic[]"].Count == 0
                        || q["publicationDemographic[]"].Contains(m.PublicationDemographic ?? "none"))
            .Where(m => !int.TryParse(q["year"], out var year) || m.Year == year);

        var ordered = MangaDexCatalogue.Order(hits, q, field => field switch
        {
            "relevance" => m => Relevance(m, title),
            "title" => m => m.Title.GetValueOrDefault("en") ?? m.Title.Values.First(),
            "year" => m => m.Year,
            "createdAt" => m => m.CreatedAt,
            "updatedAt" or "latestUploadedChapter" => m => md.LatestUpload(m) ?? m.CreatedAt,
            "followedCount" => m => m.FollowedCount,
            "rating" => m => m.Rating,
            _ => null,
        });
        if (ordered is null) return MangaDexCatalogue.Error(400, "Unknown order field");

        var withCover = WithCover(q);
        return MangaDexCatalogue.Collection(ordered.ToList(), q, 10, 100, m => md.MangaJson(m, withCover));
    }

    /// <summary>How well a title matches the search: 3 for the whole title, 2 for its start, 1 when
    /// every word appears, else 0; the best over the title and its alternatives.</summary>
    private static int Relevance(MdManga m, string search)
    {
        var words = search.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return m.Title.Values.Concat(m.AltTitles.SelectMany(a => a.Values)).Max(t =>
            t.Equals(search, StringComparison.OrdinalIgnoreCase) ? 3
            : t.StartsWith(search, StringComparison.OrdinalIgnoreCase) ? 2
            : words.All(w => t.Contains(w, StringComparison.OrdinalIgnoreCase)) ? 1 : 0);
    }

    private static bool WithCover(IQueryCollection q) => q["includes[]"].Contains("cover_art");

    private static IEnumerable<MdChapter> InLanguages(IEnumerable<MdChapter> chapters, IQueryCollection q)
    {
        var languages = q["translatedLanguage[]"];
        return chapters.Where(c => languages.Count == 0 || languages.Contains(c.TranslatedLanguage));
    }

    /// <summary>MangaDex's aggregate: volumes by key, each with its chapters by number ("none" when
    /// absent); one entry per number, its id the readable copy, the rest in others.</summary>
    private static Dictionary<string, object> Aggregate(IEnumerable<MdChapter> chapters) =>
        chapters.GroupBy(c => c.Volume ?? "none")
            .OrderBy(v => MangaDexCatalogue.Number(v.Key))
            .ToDictionary(v => v.Key, v => (object)new
            {
                volume = v.Key,
                count = v.Count(),
                chapters = v.GroupBy(c => c.Chapter ?? "none")
                    .OrderBy(g => MangaDexCatalogue.Number(g.Key))
                    .ToDictionary(g => g.Key, g =>
                    {
                        var copies = g.OrderBy(c => c.IsUnavailable).ThenByDescending(c => c.PublishAt).ToList();
                        return new
                        {
                            chapter = g.Key,
                            id = copies[0].Id,
                            others = copies.Skip(1).Select(c => c.Id),
                            count = copies.Count,
                            isUnavailable = copies.All(c => c.IsUnavailable),
                        };
                    }),
            });
}
