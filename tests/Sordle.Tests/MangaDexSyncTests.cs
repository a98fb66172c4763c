/*
 * Runs MangaDexSyncService and MangaDexClient against one stub server shared by the class. Each
 * test signs in through SignedInAsync with the account from MangaDexAccountTests, after the
 * default lists have been created. Each host has its own database, but the server's read markers
 * are in-memory state of the one fixture, kept across the class's tests. The tests check list
 * contents after importing follows, local progress after pulling read markers, and the markers on
 * the server after debounced pushes from progress writes.
 */
using Sordle.Api.MangaDex;
using Sordle.Core.Lists;
using Sordle.Core.Models;
using Sordle.Core.Progress;
using Sordle.Data;
using Sordle.Tests.Support;

namespace Sordle.Tests;

/// <summary>Importing follows and syncing read progress with the stand-in's account.</summary>
public class MangaDexSyncTests(StubServerFixture stub) : IClassFixture<StubServerFixture>
{
    private const string Courier = "aa000001-0000-4000-8000-000000000001";
    private const string Garden = "aa000002-0000-4000-8000-000000000002";
    private const string IronTide = "aa000003-0000-4000-8000-000000000003";

    /// <summary>
    /// Default lists must exist first, because the tests find the Reading, Planned, Dropped and
    /// Completed manga lists by name.
    /// </summary>
    private async Task<MangaDexHost> SignedInAsync()
    {
        var host = new MangaDexHost(stub.BaseUrl, MangaDexAccountTests.Account);
        await host.Get<IListStore>().EnsureDefaultListsAsync();
        return host;
    }

    /// <summary>
    /// Maps each manga list name to its sorted source ids, so the assertions do not depend on
    /// insertion order.
    /// </summary>
    private static async Task<Dictionary<string, string[]>> ListsAsync(IListStore lists) =>
        (await lists.GetListsAsync()).Where(l => l.Kind == MediaKind.Manga)
            .ToDictionary(l => l.Name, l => l.Entries.Select(e => e.SourceId).Order().ToArray());

    [Fact]
    public async Task ImportPutsFollowsOnTheirStatusListsAndSkipsTitlesAlreadyListed()
    {
        using var host = await SignedInAsync();
        var lists = host.Get<IListStore>();
        var reading = (await lists.GetListsAsync()).Single(l => l.Name == "Reading" && l.Kind == MediaKind.Manga);
        // Garden is put on Reading beforehand, so the import has to skip it.
        await lists.AddEntryAsync(reading.Id, MediaSource.MangaDex, Garden, "Garden of Quiet Hours", null);
        var sync = host.Get<MangaDexSyncService>();

        // Four follows are added and one, Garden, is skipped.
        Assert.Equal(new ImportResult(4, 1, 0), await sync.ImportFollowsAsync(null!));

        var byList = await ListsAsync(lists);
        // Garden stays on Reading where it was put, beside the two follows the import added there.
        Assert.Equal([Courier, Garden, IronTide], byList["Reading"]);
        Assert.Equal(["aa000004-0000-4000-8000-000000000004"], byList["Planned"]);
        Assert.Equal(["aa000006-0000-4000-8000-000000000006"], byList["Dropped"]);
        Assert.Empty(byList["Completed"]);
        var courier = (await lists.GetListsAsync()).SelectMany(l => l.Entries).Single(e => e.SourceId == Courier);
        // The import stores the cover's file name, not a URL.
        Assert.Equal("4f1c2a9e-starlight-courier.jpg", courier.CoverFileName);

        // A second import adds nothing, and all five follows count as already listed.
        Assert.Equal(new ImportResult(0, 5, 0), await sync.ImportFollowsAsync(null!));
    }

    [Fact]
    public async Task PullMovesProgressUpToTheFurthestReadChapterButNeverBack()
    {
        using var host = await SignedInAsync();
        var lists = host.Get<IListStore>();
        var reading = (await lists.GetListsAsync()).Single(l => l.Name == "Reading" && l.Kind == MediaKind.Manga);
        await lists.AddEntryAsync(reading.Id, MediaSource.MangaDex, Garden, "Garden of Quiet Hours", null);
        await lists.AddEntryAsync(reading.Id, MediaSource.MangaDex, IronTide, "Iron Tide", null);
        var progress = host.Get<ProgressStore>();
        // Iron Tide is already at 2 locally, so the pull must not lower it.
        await progress.SetChaptersReadAsync(MediaSource.MangaDex, IronTide, 2);

        Assert.Equal(new PullResult(2, 1), await host.Get<MangaDexSyncService>().PullReadMarkersAsync(fetchMissingChapters: true));

        Assert.Equal(2, (await progress.GetAsync(MediaSource.MangaDex, Garden))!.ChaptersRead);
        // Both titles end at 2 chapters: Garden from the account's markers, and Iron Tide because
        // a pull never moves progress back.
        Assert.Equal(2, (await progress.GetAsync(MediaSource.MangaDex, IronTide))!.ChaptersRead);
    }

    [Fact]
    public async Task AProgressWriteAndSyncAllReachTheReadMarkersAfterTheDebounceUpToTheirChapter()
    {
        using var host = await SignedInAsync();
        // On a list and further along locally than the account, which has no markers for it.
        const string velvet = "aa000004-0000-4000-8000-000000000004";
        var lists = host.Get<IListStore>();
        var reading = (await lists.GetListsAsync()).Single(l => l.Name == "Reading" && l.Kind == MediaKind.Manga);
        await lists.AddEntryAsync(reading.Id, MediaSource.MangaDex, velvet, "Velvet Letters", null);
        // Written to ProgressStore directly, bypassing the syncing wrapper, so no push is
        // scheduled; only SyncAllAsync can send Velvet's progress.
        await host.Get<ProgressStore>().SetChaptersReadAsync(MediaSource.MangaDex, velvet, 1);

        // Through IProgressStore, the syncing wrapper, this write schedules a debounced push for
        // Courier.
        await host.Get<IProgressStore>().SetChaptersReadAsync(MediaSource.MangaDex, Courier, 3);
        // Nothing has been sent yet, because the push waits out the debounce.
        Assert.Empty(host.Wire.Requests);
        await host.Get<MangaDexSyncService>().SyncAllAsync();

        // Until both pushes are answered, within a bound.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        // Status stays 0 until a response arrives, so this counts only answered POST /read
        // requests.
        while (host.Wire.Requests.Count(r => r.Method == "POST" && r.Path.EndsWith("/read") && r.Status != 0) < 2 && DateTime.UtcNow < deadline)
            await Task.Delay(100);
        var client = host.Get<MangaDexClient>();
        // Progress of 3 on Courier gives three read markers on the account.
        Assert.Equal(["cd010001-0000-4000-8000-000000000001", "cd010001-0000-4000-8000-000000000004", "cd010001-0000-4000-8000-000000000005"],
            (await client.GetReadMarkersAsync(Courier)).Order());
        // Velvet's progress of 1 gives a single marker.
        Assert.Equal(["cd040001-0000-4000-8000-000000000001"], await client.GetReadMarkersAsync(velvet));
    }

    [Fact]
    public async Task DisconnectingDropsAPendingPush()
    {
        using var host = await SignedInAsync();
        // Schedules a push after the debounce, which CancelPending below drops before it fires.
        await host.Get<IProgressStore>().SetChaptersReadAsync(MediaSource.MangaDex, Courier, 3);
        // What MangaDexAccountService.Disconnect does to the sync service.
        host.Get<MangaDexSyncService>().CancelPending();

        await Task.Delay(TimeSpan.FromSeconds(4)); // past the 3 s debounce
        // No POST at all, so the dropped push did not run, not even late.
        Assert.DoesNotContain(host.Wire.Requests, r => r.Method == "POST");
    }

    [Fact]
    public async Task FollowedFeedGivesTheNewestChaptersOfFollowedTitles()
    {
        using var host = await SignedInAsync();

        // A limit of 3 keeps the three newest chapters, compared in the order the feed returns
        // them.
        var feed = await host.Get<MangaDexClient>().GetFollowedMangaFeedAsync(limit: 3);

        Assert.Equal(["Oneshot", "Dear Stranger", "Breakwater"], feed.Select(c => c.Attributes.Title));
    }
}
