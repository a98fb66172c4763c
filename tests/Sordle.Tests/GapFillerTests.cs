/*
 * Checks ChapterGapFiller, which fills chapters MangaDex cannot serve from Toonily, against the
 * local HTTP server that StubServerFixture starts, with a fresh TestDatabase per test. FillerAsync
 * builds a source registry holding only Toonily, saves whether it is enabled through the settings
 * store, and hands the registry, link store and chapter cache to the filler. Each fill returns the
 * filled chapters and a status per source, and records its matching outcome as a source link. A
 * second fixture makes the site refuse every request, to show how a failing source is reported and
 * stored.
 */
using Sordle.Api.Sources;
using Sordle.Api.Sources.Toonily;
using Sordle.Core.Models;
using Sordle.Core.Settings;
using Sordle.Core.Sources;
using Sordle.Tests.Support;

namespace Sordle.Tests;

public class GapFillerTests(StubServerFixture stub) : IClassFixture<StubServerFixture>
{
    /// <summary>
    /// The MangaDex-side id under which links and cached chapters are keyed.
    /// </summary>
    private const string MangaId = "md-solo";

    /// <summary>MangaDex holds 1 readably; 2 lives off-site and 3 is unavailable.</summary>
    internal static readonly CachedChapter[] MangaDexChapters =
    [
        new() { SourceChapterId = "a", Number = "1" },
        new() { SourceChapterId = "b", Number = "2", ExternalUrl = "https://elsewhere.example/2" },
        new() { SourceChapterId = "c", Number = "3", IsAvailable = false },
    ];

    /// <summary>The filler as the app builds it, with Toonily at the stand-in, on or off.</summary>
    internal static async Task<ChapterGapFiller> FillerAsync(TestDatabase db, string baseUrl, bool enabled)
    {
        // The Toonily source is pointed at the "/toonily" path of the local server.
        var registry = new SourceRegistry([new ToonilySource(baseUrl + "/toonily", TimeSpan.Zero)], db.Get<ISettingsStore>());
        // Enabling or disabling goes through the registry's saved settings, not the filler, so the
        // filler reads the flag on each fill.
        await registry.SaveSettingsAsync([new SourceSetting(SourceKeys.Toonily, enabled, 0)]);
        return new ChapterGapFiller(registry, db.Get<ISourceLinkStore>(), db.Get<ISourceChapterStore>());
    }

    [Fact]
    public async Task With_toonily_off_the_fill_returns_nothing()
    {
        using var db = new TestDatabase();
        var filler = await FillerAsync(db, stub.BaseUrl, enabled: false);

        // With the source disabled, the filler consults no source at all: it reports no statuses
        // and writes no link.
        var result = await filler.FillAsync(MangaId, ["Solo Leveling"], MangaDexChapters, null, false);

        Assert.Empty(result.Filled);
        Assert.Empty(result.Sources);
        Assert.Empty(await db.Get<ISourceLinkStore>().GetLinksAsync(MangaId));
    }

    [Fact]
    public async Task Links_by_search_adopts_only_missing_numbers_and_caches_chapters()
    {
        using var db = new TestDatabase();
        var filler = await FillerAsync(db, stub.BaseUrl, enabled: true);
        var cache = db.Get<ISourceChapterStore>();

        // "1" is readable on MangaDex, so it is skipped. "2" is only off-site and "3" is
        // unavailable, so both count as missing, along with 3.5 and 4, which MangaDex lacks, for
        // four filled chapters.
        var first = await filler.FillAsync(MangaId, ["Solo Leveling", "나 혼자만 레벨업"], MangaDexChapters, null, false);

        Assert.Equal(new double?[] { 2, 3, 3.5, 4 }, first.Filled.Select(c => c.Number));
        Assert.Equal(4, Assert.Single(first.Sources).FilledCount);
        var link = Assert.Single(await db.Get<ISourceLinkStore>().GetLinksAsync(MangaId));
        // An exact title match scores 1.0 and is linked without the user confirming it.
        Assert.Equal((SourceLinkStatus.Linked, "solo-leveling", 1.0, false),
            (link.Status, link.SourceMangaId, link.MatchScore, link.UserConfirmed));

        // A second fill without forcing reuses the cached chapters, so their FetchedAt stays the
        // same.
        var fetchedAt = (await cache.GetAsync(MangaId, SourceKeys.Toonily))[0].FetchedAt;
        var second = await filler.FillAsync(MangaId, ["Solo Leveling"], MangaDexChapters, null, false);
        Assert.Equal(first.Filled.Select(c => c.SourceChapterId), second.Filled.Select(c => c.SourceChapterId));
        Assert.Equal(fetchedAt, (await cache.GetAsync(MangaId, SourceKeys.Toonily))[0].FetchedAt);

        // Passing true as the last argument refetches, which moves FetchedAt forward.
        await filler.FillAsync(MangaId, ["Solo Leveling"], MangaDexChapters, null, true);
        Assert.True((await cache.GetAsync(MangaId, SourceKeys.Toonily))[0].FetchedAt > fetchedAt);
    }

    [Fact]
    public async Task A_title_the_site_lacks_is_not_found_a_weak_match_needs_a_pick_and_an_ignored_link_is_left_alone()
    {
        using var db = new TestDatabase();
        var filler = await FillerAsync(db, stub.BaseUrl, enabled: true);
        var links = db.Get<ISourceLinkStore>();

        // A search with no hit stores a NotFound link, so the title is marked as absent from the
        // site.
        var missing = await filler.FillAsync("md-tower", ["Tower of God"], [], null, false);
        Assert.Empty(missing.Filled);
        Assert.Equal(SourceLinkStatus.NotFound, Assert.Single(await links.GetLinksAsync("md-tower")).Status);

        // "Leveling" finds Solo Leveling, but not well enough to link it unasked.
        Assert.Empty((await filler.FillAsync("md-weak", ["Leveling"], [], null, false)).Filled);
        // A weak match stores NeedsPick with no source manga id, leaving the choice to the user.
        var weak = Assert.Single(await links.GetLinksAsync("md-weak"));
        Assert.Equal((SourceLinkStatus.NeedsPick, null), (weak.Status, weak.SourceMangaId));

        // A link the user set to Ignored must survive a fill unchanged.
        await links.UpsertAsync(new SourceLink
        {
            MangaDexId = "md-boxer", SourceKey = SourceKeys.Toonily, Status = SourceLinkStatus.Ignored, UserConfirmed = true,
        });
        var ignored = await filler.FillAsync("md-boxer", ["The Boxer"], [], null, false);
        Assert.Empty(ignored.Filled);
        Assert.Equal(SourceLinkStatus.Ignored, Assert.Single(ignored.Sources).Link!.Status);
        var stored = Assert.Single(await links.GetLinksAsync("md-boxer"));
        // LastCheckedAt stays null, which shows the filler never contacted the site for an ignored
        // link.
        Assert.Equal((SourceLinkStatus.Ignored, null, null), (stored.Status, stored.SourceMangaId, stored.LastCheckedAt));
    }
}

/// <summary>The stand-in with the Toonily site turning every request away.</summary>
public sealed class BlockedToonilyFixture : StubServerFixture
{
    /// <summary>
    /// This extra argument, passed to the local server, makes its Toonily endpoints refuse
    /// requests.
    /// </summary>
    protected override string[] Settings => ["--Toonily:Blocked=true"];
}

public class GapFillerBlockedSiteTests(BlockedToonilyFixture stub) : IClassFixture<BlockedToonilyFixture>
{
    [Fact]
    public async Task A_site_answering_403_is_reported_unavailable_and_the_fill_returns()
    {
        using var db = new TestDatabase();
        var filler = await GapFillerTests.FillerAsync(db, stub.BaseUrl, enabled: true);
        var links = db.Get<ISourceLinkStore>();
        // The link already exists as Linked, so the fill skips the search and goes straight to
        // fetching chapters, where the refusal happens.
        await links.UpsertAsync(new SourceLink
        {
            MangaDexId = "md-solo", SourceKey = SourceKeys.Toonily, SourceMangaId = "solo-leveling", Status = SourceLinkStatus.Linked,
        });

        var result = await filler.FillAsync("md-solo", ["Solo Leveling"], GapFillerTests.MangaDexChapters, null, false);

        Assert.Empty(result.Filled);
        var status = Assert.Single(result.Sources);
        // A 403 answer marks the source as unavailable, not as a thrown failure, so the fill still
        // returns.
        Assert.True(status.Unavailable);
        Assert.Contains("HTTP 403", status.Error);
        var stored = Assert.Single(await links.GetLinksAsync("md-solo"));
        // The error text and the check time are saved on the stored link as well as returned in
        // the status.
        Assert.Equal(status.Error, stored.LastError);
        Assert.NotNull(stored.LastCheckedAt);
    }
}
