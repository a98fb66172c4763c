/*
 * Tests the generic response cache and the chapter cache store over a real SQLite file opened by
 * TestDatabase and resolved from its services.
 */
using Sordle.Core.Caching;
using Sordle.Core.Models;
using Sordle.Tests.Support;

namespace Sordle.Tests;

/// <summary>The response cache and the chapter cache over a real SQLite file.</summary>
public class DataCacheTests
{
    [Fact]
    public async Task Cached_responses_expire_and_GetOrFetch_fetches_once_while_fresh()
    {
        using var db = new TestDatabase();
        var cache = db.Get<IResponseCache>();
        var fetches = 0;
        // The counter goes into each value, so a result shows which fetch produced it.
        Task<List<string>> Fetch(CancellationToken _) => Task.FromResult(new List<string> { "fetch" + ++fetches });

        var first = await cache.GetOrFetchAsync("k", TimeSpan.FromHours(1), Fetch);
        var second = await cache.GetOrFetchAsync("k", TimeSpan.FromHours(1), Fetch);
        Assert.Equal(["fetch1"], first);
        Assert.Equal(["fetch1"], second);

        // A negative lifetime stores an entry that is already expired. The read returns null, and
        // GetOrFetch calls the fetcher again, giving fetch2.
        await cache.SetAsync("k", new List<string> { "stale" }, TimeSpan.FromSeconds(-1));
        Assert.Null(await cache.GetAsync<List<string>>("k"));
        Assert.Equal(["fetch2"], await cache.GetOrFetchAsync("k", TimeSpan.FromHours(1), Fetch));
    }

    [Fact]
    public async Task The_chapter_cache_merges_or_replaces_and_keeps_the_latest_chapter()
    {
        using var db = new TestDatabase();
        var store = db.Get<IChapterCacheStore>();
        var day = new DateTimeOffset(2024, 5, 1, 0, 0, 0, TimeSpan.Zero);
        CachedChapter Chapter(string id, string number, int days, string? title = null) =>
            new() { SourceChapterId = id, Number = number, PublishedAt = day.AddDays(days), Title = title };

        // The duplicate c2 in one batch keeps the first title, "kept". The later merge does not
        // overwrite it with "incoming"; it only adds c0.
        await store.SaveChaptersAsync(MediaSource.MangaDex, "m1", "Old title",
            [Chapter("c1", "1", 0), Chapter("c2", "2", 2, "kept"), Chapter("c2", "2", 2, "dup")], day);
        var merged = await store.SaveChaptersAsync(MediaSource.MangaDex, "m1", "Title",
            [Chapter("c2", "2", 2, "incoming"), Chapter("c0", "0.5", -3)], day.AddDays(5));

        Assert.Equal("2", merged.LatestChapter);
        var series = await store.FindSeriesAsync(MediaSource.MangaDex, "m1");
        // The series title follows the latest save. FetchedAt stays at the first save while
        // LastCheckedAt moves to the merge time.
        Assert.Equal(("Title", "2", day, day.AddDays(5)), (series!.Title, series.LatestChapter, series.FetchedAt, series.LastCheckedAt));
        var chapters = await store.GetChaptersAsync(series.Id);
        // Chapters come back newest first: c2 (day +2), then c1 (day 0), then c0 (day −3).
        Assert.Equal(["c2", "c1", "c0"], chapters.Select(c => c.SourceChapterId));
        Assert.Equal("kept", chapters[0].Title);

        // With replace: true, chapters missing from the batch (c2, c0) are removed. c1 takes the
        // incoming title "fresh", and c3 becomes the latest.
        await store.SaveChaptersAsync(MediaSource.MangaDex, "m1", "Title",
            [Chapter("c1", "1", 0, "fresh"), Chapter("c3", "3", 9)], day.AddDays(9), replace: true);

        var replaced = await store.GetChaptersAsync(series.Id);
        Assert.Equal(["c3", "c1"], replaced.Select(c => c.SourceChapterId));
        Assert.Equal("fresh", replaced[1].Title);
        Assert.Equal("3", (await store.FindSeriesAsync(MediaSource.MangaDex, "m1"))!.LatestChapter);
        // Series are keyed by source as well as by id, so the same id under AniList finds nothing.
        Assert.Null(await store.FindSeriesAsync(MediaSource.AniList, "m1"));

        await store.ClearAllAsync();
        Assert.Null(await store.FindSeriesAsync(MediaSource.MangaDex, "m1"));
        // Clearing removes the chapter rows as well as the series.
        Assert.Empty(await store.GetChaptersAsync(series.Id));
    }
}
