/*
 * Exercises CachedMangaDexService, MangaDexPageSource, MangaDexClient and MangaDexBrowser against
 * one stub server shared by the class. Each test builds its own MangaDexHost, so it starts with an
 * empty database and an empty wire log. Cache checks read host.Wire.Count before and after a
 * repeated call: an unchanged count means the answer came from the cache rather than the network.
 * Titles are compared by display title in the order the service returns them. One test starts its
 * own small web app to receive image-load reports.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Sordle.Api;
using Sordle.Api.MangaDex;
using Sordle.Api.MangaDex.Models;
using Sordle.Core.Caching;
using Sordle.Core.Models;
using Sordle.Core.Sources;
using Sordle.Tests.Support;

namespace Sordle.Tests;

/// <summary>Browsing, searching and opening titles through the app's MangaDex services against the stand-in.</summary>
public class MangaDexCatalogueTests(StubServerFixture stub) : IClassFixture<StubServerFixture>
{
    /// <summary>
    /// Fixed ids served by the stub: Courier is a manga, and the next three are tag ids used by the
    /// advanced search test.
    /// </summary>
    private const string Courier = "aa000001-0000-4000-8000-000000000001";
    private const string Action = "7a900001-0000-4000-8000-000000000001";
    private const string Drama = "7a900001-0000-4000-8000-000000000004";
    private const string Military = "7a900001-0000-4000-8000-00000000000b";

    /// <summary>
    /// Keeps the service's order, so the assertions below also check ordering, not just membership.
    /// </summary>
    private static string[] Titles(IEnumerable<Manga> manga) => manga.Select(m => m.Attributes.DisplayTitle).ToArray();

    [Fact]
    public async Task TrendingAndSearchGiveAllowedTitlesWithCoversAndRepeatFromTheCache()
    {
        using var host = new MangaDexHost(stub.BaseUrl);
        var mangaDex = host.Get<CachedMangaDexService>();

        var trending = await mangaDex.GetTrendingAsync(10);
        Assert.Equal(["Starlight Courier", "Iron Tide", "Garden of Quiet Hours", "The Starlight Lantern"], Titles(trending));
        // The thumbnail URL is the cover file name under covers/{manga id} with .256.jpg appended.
        Assert.Equal($"https://uploads.mangadex.org/covers/{Courier}/4f1c2a9e-starlight-courier.jpg.256.jpg", trending[0].CoverThumbnailUrl);
        // Opening the title by id must give the same large cover URL as the trending entry.
        Assert.Equal(trending[0].CoverLargeUrl, (await mangaDex.GetMangaAsync(Courier)).CoverLargeUrl);

        Assert.Equal(["Starlight Courier", "The Starlight Lantern"], Titles(await mangaDex.SearchAsync("starlight")));
        // Counted after the first search, so the repeat below must add no request, which shows the
        // cache answered it.
        var requests = host.Wire.Count;
        Assert.Equal(2, (await mangaDex.SearchAsync("starlight")).Count);
        Assert.Equal(requests, host.Wire.Count);

        // With only the pornographic rating allowed, trending shows just Midnight Bloom. The
        // starlight search now returns nothing even though it was answered before, so a rating
        // change applies to cached queries too.
        await host.Get<ContentRatings>().SetAllowedAsync([ContentRatings.Pornographic]);
        Assert.Equal(["Midnight Bloom"], Titles(await mangaDex.GetTrendingAsync(10)));
        Assert.Empty(await mangaDex.SearchAsync("starlight"));
    }

    [Fact]
    public async Task AdvancedSearchAppliesTagsTheirModeStatusesDemographicsYearAndOrder()
    {
        using var host = new MangaDexHost(stub.BaseUrl);
        var mangaDex = host.Get<CachedMangaDexService>();
        // Every search starts from title ascending, giving a fixed order to compare against; the
        // lambda then adds filters or overrides the order.
        async Task<string[]> Search(Action<MangaQuery> set)
        {
            var query = new MangaQuery { OrderField = "title", OrderDescending = false };
            set(query);
            return Titles(await mangaDex.AdvancedSearchAsync(query));
        }

        // In OR mode a title needs either tag, so both Iron Tide and Starlight Courier match.
        Assert.Equal(["Iron Tide", "Starlight Courier"], await Search(q =>
        {
            q.IncludedTagIds.AddRange([Action, Drama]);
            q.IncludedTagsMode = TagsMode.Or;
        }));
        // Without setting a mode, both tags are required, which leaves only Iron Tide.
        Assert.Equal(["Iron Tide"], await Search(q => q.IncludedTagIds.AddRange([Action, Drama])));
        // Iron Tide has the Action tag (it matched above), so excluding Military is what removes
        // it here.
        Assert.Equal(["Starlight Courier"], await Search(q =>
        {
            q.IncludedTagIds.Add(Action);
            q.ExcludedTagIds.Add(Military);
        }));
        Assert.Equal(["The Starlight Lantern", "Garden of Quiet Hours"], await Search(q =>
        {
            q.Statuses.AddRange(["completed", "cancelled"]);
            q.OrderField = "year";
        }));
        Assert.Equal(["Iron Tide"], await Search(q =>
        {
            q.Demographics.Add("seinen");
            q.Year = 2019;
        }));
        // With no filters all four allowed titles come back, ordered by latest uploaded chapter,
        // newest first.
        Assert.Equal(["The Starlight Lantern", "Iron Tide", "Starlight Courier", "Garden of Quiet Hours"], await Search(q =>
        {
            q.OrderField = "latestUploadedChapter";
            q.OrderDescending = true;
        }));
    }

    [Fact]
    public async Task ChaptersFollowTheAggregateAndFeedAndAreCachedUntilForced()
    {
        using var host = new MangaDexHost(stub.BaseUrl);
        var mangaDex = host.Get<CachedMangaDexService>();

        // Keyed by chapter number, with the unnumbered special under "none", so each chapter can
        // be looked up directly.
        var chapters = (await mangaDex.GetChaptersAsync(Courier, "Starlight Courier")).ToDictionary(c => c.Number ?? "none");
        Assert.Equal(["1", "2", "3", "4", "5", "5.5", "none"], chapters.Keys.Order());
        Assert.Equal(("Departure", 3, true), (chapters["1"].Title, chapters["1"].PageCount, chapters["1"].IsAvailable));
        Assert.Equal("https://comics.example.com/starlight-courier/4", chapters["4"].ExternalUrl);
        // Chapter 4 is listed with only an external URL and is not readable in the app; chapter 5
        // is also listed as unavailable.
        Assert.False(chapters["4"].IsAvailable);
        Assert.False(chapters["5"].IsAvailable);
        Assert.Equal("Special: Star Map", chapters["none"].Title);

        var requests = host.Wire.Count;
        await mangaDex.GetChaptersAsync(Courier, "Starlight Courier");
        Assert.Equal(requests, host.Wire.Count);
        await mangaDex.GetChaptersAsync(Courier, "Starlight Courier", forceRefresh: true);
        // A forced refresh costs exactly two more requests, while the unforced repeat above cost
        // none.
        Assert.Equal(requests + 2, host.Wire.Count);
    }

    [Fact]
    public async Task AChapterReuploadedUnderANewIdKeepsTheOldCopysDetails()
    {
        using var host = new MangaDexHost(stub.BaseUrl);
        // The cache as a check two hours ago left it, with chapter 3 under the id it had then.
        await host.Get<IChapterCacheStore>().SaveChaptersAsync(MediaSource.MangaDex, Courier, "Starlight Courier",
            [new CachedChapter { SourceChapterId = "first-upload-of-3", Number = "3", Title = "Lantern Town (first scan)", PageCount = 9 }],
            DateTimeOffset.UtcNow.AddHours(-2), replace: true);

        // The stub now serves chapter 3 under a new id, and the merge pairs it with the cached
        // copy by chapter number.
        var chapters = await host.Get<CachedMangaDexService>().GetChaptersAsync(Courier, "Starlight Courier");

        var third = Assert.Single(chapters, c => c.Number == "3");
        // The new id is taken, but the title and page count come from the cached first upload.
        Assert.Equal(("cd010001-0000-4000-8000-000000000005", "Lantern Town (first scan)", 9), (third.SourceChapterId, third.Title, third.PageCount));
    }

    [Fact]
    public async Task PageSourceGivesTheChaptersPagesThenTheirBytesAndRefusesOtherSources()
    {
        using var host = new MangaDexHost(stub.BaseUrl);
        var pages = host.Get<MangaDexPageSource>();

        // Page URLs are the server base, a fixed data path segment and each file name, in page
        // order.
        var list = await pages.GetPagesAsync(new ChapterRef(SourceKeys.MangaDex, "cd010001-0000-4000-8000-000000000001"));
        Assert.Equal(
            new[] { "1-a3f9.png", "2-b812.png", "3-c4d0.png" }.Select(f => $"{stub.BaseUrl}/data/5f0b2c8e9d1a4b3c7e6f8a9b0c1d2e01/{f}"),
            list.Select(p => p.Url));
        // The first four bytes of the third page are the PNG signature, so real image bytes came
        // back.
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, (await pages.GetPageBytesAsync(list[2]))[..4]);

        // A chapter ref for another source is refused with NotSupportedException rather than sent
        // anywhere.
        await Assert.ThrowsAsync<NotSupportedException>(() => pages.GetPagesAsync(new ChapterRef(SourceKeys.Toonily, "42")));
    }

    [Fact]
    public async Task AnImageLoadReportGivesItsDurationUnderTheNameMangaDexAtHomeReads()
    {
        // Completes with the first report body; TrySetResult ignores any later ones.
        var reported = new TaskCompletionSource<JsonElement>();
        // Port 0 lets the OS pick a free port; the real address is read back from reports.Urls
        // below.
        await using var reports = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);
        reports.MapPost("/report", (JsonElement sample) => reported.TrySetResult(sample));
        await reports.StartAsync();
        using var host = new MangaDexHost(stub.BaseUrl);
        // Options is registered as a singleton on the host, so changing ReportUrl before the page
        // source is resolved reaches the code that reports.
        host.Options.ReportUrl = reports.Urls.First() + "/report";
        var pages = host.Get<MangaDexPageSource>();

        var page = (await pages.GetPagesAsync(new ChapterRef(SourceKeys.MangaDex, "cd010001-0000-4000-8000-000000000001")))[0];
        await pages.GetPageBytesAsync(page);

        // The report may arrive after the byte fetch returns, so the test waits for it, up to 20
        // s, rather than checking at once.
        var sample = await reported.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal(page.Url, sample.GetProperty("url").GetString());
        // Only the duration's JSON type is checked, since its value depends on timing.
        Assert.Equal(JsonValueKind.Number, sample.GetProperty("duration").ValueKind);
    }

    [Fact]
    public async Task RateLimitingHandlerSetsTheUserAgentAndSpacesRequestsByItsInterval()
    {
        using var host = new MangaDexHost(stub.BaseUrl);
        var client = host.Get<MangaDexClient>();

        // Both calls start together, so only the rate limiter can hold the second one back.
        await Task.WhenAll(client.GetTagsAsync(), client.GetTagsAsync());

        var sent = host.Wire.Requests;
        Assert.All(sent, r => Assert.Equal(host.Options.UserAgent, r.UserAgent));
        // Unspaced, the two start together; a fifth of the interval is slack for a busy machine
        // pausing the first request between its start and its record.
        var gap = sent[1].At - sent[0].At;
        // For example, with a 500 ms interval the gap must be at least 400 ms.
        Assert.True(gap >= host.Options.MinRequestInterval * 0.8, $"gap {gap}");
    }

    [Fact]
    public async Task WithGenresRejectsAnUnknownNameAndANonGenreTagBeforeSearching()
    {
        using var host = new MangaDexHost(stub.BaseUrl);
        var browser = host.Get<MangaDexBrowser>();

        // Cooking is not a known tag name, so the call throws.
        await Assert.ThrowsAsync<ArgumentException>(() => browser.WithGenresAsync(["Action", "Cooking"]));
        // Magic is a known tag but not a genre, so it is refused the same way.
        await Assert.ThrowsAsync<ArgumentException>(() => browser.WithGenresAsync(["Action"], ["Magic"]));
        // Both checks must fail before any /manga search request is sent.
        Assert.DoesNotContain(host.Wire.Requests, r => r.Path.StartsWith("/manga?"));

        // The padded name still matches, so names are trimmed before lookup.
        Assert.Equal(["Starlight Courier"], Titles(await browser.WithGenresAsync([" fantasy "])));
    }
}
