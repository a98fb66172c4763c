/*
 * Runs the Toonily source and its HTML fetcher against the stub server's /toonily pages, passing a
 * zero TimeSpan to both. It then routes a Toonily chapter through SourcePageRouter, registered on
 * a MangaDex host alongside the MangaDex services.
 */
using Microsoft.Extensions.DependencyInjection;
using Sordle.Api.Sources;
using Sordle.Api.Sources.Fetching;
using Sordle.Api.Sources.Toonily;
using Sordle.Core.Sources;
using Sordle.Tests.Support;

namespace Sordle.Tests;

public class SourceToonilyTests(StubServerFixture stub) : IClassFixture<StubServerFixture>
{
    [Fact]
    public void TryParseMangaUrl_takes_a_title_url_and_refuses_another_sites()
    {
        // Only URLs under this base are accepted; the id is the path segment after webtoon/.
        var toonily = new ToonilySource(stub.BaseUrl + "/toonily", TimeSpan.Zero);

        Assert.True(toonily.TryParseMangaUrl(stub.BaseUrl + "/toonily/webtoon/the-boxer/", out var id));
        Assert.Equal("the-boxer", id);
        // The same path on another host is refused.
        Assert.False(toonily.TryParseMangaUrl("https://elsewhere.example/toonily/webtoon/the-boxer/", out _));
    }

    [Fact]
    public async Task A_missing_page_is_a_404_result_not_an_error()
    {
        var fetcher = new HttpHtmlFetcher(SourceKeys.Toonily, "Sordle tests", TimeSpan.Zero);

        // A missing title gives a result with status 404 instead of throwing.
        var result = await fetcher.GetAsync(stub.BaseUrl + "/toonily/webtoon/no-such-title/");

        Assert.Equal(404, result.StatusCode);
    }

    [Fact]
    public async Task A_toonily_chapters_pages_come_through_the_router_with_headers_and_download()
    {
        // The router as the app registers it, over the MangaDex services and the registry.
        using var host = new MangaDexHost(stub.BaseUrl);
        var toonily = new ToonilySource(stub.BaseUrl + "/toonily", TimeSpan.Zero);
        // Registered before anything is resolved from the host, so the router and registry see
        // Toonily among the IMangaSource registrations.
        host.Database.Services.AddSingleton<IMangaSource>(toonily);
        host.Database.Services.AddSingleton<SourceRegistry>();
        host.Database.Services.AddSingleton<IChapterPageSource, SourcePageRouter>();
        var router = host.Get<IChapterPageSource>();

        // Chapter numbers are numeric here, so 3.5 picks the half chapter.
        var chapter = (await toonily.GetChaptersAsync("solo-leveling")).Single(c => c.Number == 3.5);
        var pages = await router.GetPagesAsync(new ChapterRef(SourceKeys.Toonily, chapter.SourceChapterId, chapter.Url));

        var page = Assert.Single(pages);
        // The page carries a Referer of the site root, which must survive routing.
        Assert.Equal(stub.BaseUrl + "/toonily/", page.Headers!["Referer"]);
        var bytes = await router.GetPageBytesAsync(page);
        // The first four bytes are the PNG signature, so the router fetched real image bytes.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, bytes[..4]);
    }
}
