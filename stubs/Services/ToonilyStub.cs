// Stand-in for the Toonily site (a WordPress manga site): its search results page, title pages
// with their chapter lists, chapter pages with their <img> tags, and the chapter images, which are
// only served with the site as Referer. Everything is computed from data/toonily.json and the
// request. Started with --Toonily:Blocked=true, the site turns every request away with 403, as a
// bot check would.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

namespace Sordle.Stubs;

public static class ToonilyStub
{
    public static void MapToonily(this WebApplication app)
    {
        var titles = JsonSerializer.Deserialize<ToonilyData>(
            StubServer.ReadData("toonily.json"), JsonSerializerOptions.Web)!.Titles;

        var site = app.MapGroup("/toonily");
        site.AddEndpointFilter(async (context, next) =>
            app.Configuration.GetValue<bool>("Toonily:Blocked") ? Results.StatusCode(403) : await next(context));

        // WordPress search: ?s=words&post_type=wp-manga; a title matches when every word of the
        // query is in its title or one of its alternative titles.
        site.MapGet("/", (HttpRequest request, string? s) =>
        {
            var words = Words(s ?? "");
            var root = Root(request);
            var html = new StringBuilder($"<html><head><title>Search results for “{WebUtility.HtmlEncode(s ?? "")}” – Toonily</title></head><body><div class=\"c-tabs-item\">");
            foreach (var title in titles.Where(t => words.All(w => t.AllTitles.Any(n => Words(n).Contains(w)))))
            {
                html.Append($"""
                    <div class="c-tabs-item__content">
                      <div class="tab-summary">
                        <div class="post-title">
                          <h3 class="h4"><a href="{root}webtoon/{title.Slug}/">{WebUtility.HtmlEncode(title.Title)}</a></h3>
                        </div>
                        <div class="post-content">
                          <div class="post-content_item mg_alternative">
                            <div class="summary-heading"><h5>Alternative</h5></div>
                            <div class="summary-content">{WebUtility.HtmlEncode(string.Join(", ", title.AltTitles))}</div>
                          </div>
                        </div>
                      </div>
                    </div>
                    """);
            }
            return Html(html.Append("</div></body></html>"));
        });

        // Title page: the chapter list, newest first.
        site.MapGet("/webtoon/{slug}/", (HttpRequest request, string slug) =>
        {
            if (titles.FirstOrDefault(t => t.Slug == slug) is not { } title)
                return Results.NotFound();
            var root = Root(request);
            var html = new StringBuilder($"<html><body><div class=\"post-title\"><h1>{WebUtility.HtmlEncode(title.Title)}</h1></div>"
                + "<div class=\"listing-chapters_wrap\"><ul class=\"main version-chap\">");
            foreach (var chapter in title.Chapters.AsEnumerable().Reverse())
            {
                var name = "Chapter " + chapter.Number + (chapter.Title is null ? "" : " - " + chapter.Title);
                html.Append($"<li class=\"wp-manga-chapter    \"><a href=\"{root}webtoon/{slug}/{chapter.Slug}/\">{WebUtility.HtmlEncode(name)}</a>"
                    + $"<span class=\"chapter-release-date\"><i>{chapter.Date.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture)}</i></span></li>\n");
            }
            return Html(html.Append("</ul></div></body></html>"));
        });

        // Chapter page: one <img> per page inside the reading area.
        site.MapGet("/webtoon/{slug}/{chapterSlug}/", (HttpRequest request, string slug, string chapterSlug) =>
        {
            if (Find(titles, slug, chapterSlug) is not { } chapter)
                return Results.NotFound();
            var html = new StringBuilder("<html><body><div class=\"reading-content\">");
            for (var page = 1; page <= chapter.Pages; page++)
            {
                html.Append($"<div class=\"page-break no-gaps\"><img id=\"image-{page - 1}\" data-src=\"\n\t\t\t"
                    + $"{Root(request)}images/{slug}/{chapterSlug}/{page}.png\" class=\"wp-manga-chapter-img\"></div>\n");
            }
            return Html(html.Append("</div></body></html>"));
        });

        // Page images, refused unless the request comes from the site.
        site.MapGet("/images/{slug}/{chapterSlug}/{page:int}.png", (HttpRequest request, string slug, string chapterSlug, int page) =>
        {
            if (!request.Headers.Referer.ToString().StartsWith(Root(request), StringComparison.Ordinal))
                return Results.StatusCode(403);
            if (Find(titles, slug, chapterSlug) is not { } chapter || page < 1 || page > chapter.Pages)
                return Results.NotFound();
            var shade = (byte)(40 * page + slug.Length);
            return Results.Bytes(Png.Of(shade, (byte)(255 - shade), (byte)(chapter.Pages * 50)), "image/png");
        });
    }

    private static string Root(HttpRequest request) => $"{request.Scheme}://{request.Host}{request.PathBase}/toonily/";

    private static ToonilyChapter? Find(List<ToonilyTitle> titles, string slug, string chapterSlug)
        => titles.FirstOrDefault(t => t.Slug == slug)?.Chapters.FirstOrDefault(c => c.Slug == chapterSlug);

    private static string[] Words(string text)
        => new string(text.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);

    private static IResult Html(StringBuilder html) => Results.Content(html.ToString(), "text/html; charset=utf-8");

    private sealed record ToonilyData(List<ToonilyTitle> Titles);

    private sealed record ToonilyTitle(string Slug, string Title, List<string> AltTitles, List<ToonilyChapter> Chapters)
    {
        public IEnumerable<string> AllTitles => AltTitles.Prepend(Title);
    }

    private sealed record ToonilyChapter(string Number, string? Title, DateTime Date, int Pages)
    {
        /// <summary>The chapter's URL segment: "3.5" becomes "chapter-3-5".</summary>
        public string Slug => "chapter-" + Number.Replace('.', '-');
    }
}
