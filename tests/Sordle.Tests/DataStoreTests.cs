/*
 * Checks the progress, settings, download, source link and source chapter stores against a real
 * SQLite database that each test builds through TestDatabase and disposes when it ends. Each store
 * is resolved from that database's services and driven only through its interface. The asserts fix
 * which fields make up each store's key, what an upsert keeps or replaces, what a null value does,
 * and how rows come back ordered.
 */
using Sordle.Core.Downloads;
using Sordle.Core.Models;
using Sordle.Core.Progress;
using Sordle.Core.Settings;
using Sordle.Core.Sources;
using Sordle.Tests.Support;

namespace Sordle.Tests;

/// <summary>Progress, settings, downloads and source links/chapters over a real SQLite file.</summary>
public class DataStoreTests
{
    [Fact]
    public async Task Each_progress_setter_creates_the_row_and_changes_only_its_field()
    {
        using var db = new TestDatabase();
        var store = db.Get<IProgressStore>();

        // A setter on a title with no row creates the row and leaves the fields it does not set as
        // null.
        await store.SetTotalChaptersAsync(MediaSource.MangaDex, "m1", 40);
        var created = await store.GetAsync(MediaSource.MangaDex, "m1");
        Assert.Equal(40, created!.TotalChapters);
        Assert.Null(created.ChaptersRead);
        Assert.Null(created.ReaderMode);

        await store.SetChaptersReadAsync(MediaSource.MangaDex, "m1", 12.5);
        await store.SetReaderModeAsync(MediaSource.MangaDex, "m1", ReaderMode.Vertical);
        // This creates the "m2" row from the reader mode alone, so GetManyAsync has a second row
        // to find.
        await store.SetReaderModeAsync(MediaSource.MangaDex, "m2", ReaderMode.Paged);
        await store.SetTotalChaptersAsync(MediaSource.MangaDex, "m1", null);

        var row = await store.GetAsync(MediaSource.MangaDex, "m1");
        Assert.Equal(12.5, row!.ChaptersRead);
        Assert.Equal(ReaderMode.Vertical, row.ReaderMode);
        Assert.Null(row.TotalChapters);
        // The same source id under another source is a separate key, so nothing is found there.
        Assert.Null(await store.GetAsync(MediaSource.AniList, "m1"));

        // The input has a repeated id and an unknown one. The result holds each found id once and
        // leaves out "none". The keys are sorted before comparing, because a dictionary does not
        // guarantee key order.
        var many = await store.GetManyAsync(MediaSource.MangaDex, ["m1", "m2", "m1", "none"]);
        Assert.Equal(["m1", "m2"], many.Keys.Order());
    }

    [Fact]
    public async Task A_setting_is_stored_overwritten_and_removed_by_null()
    {
        using var db = new TestDatabase();
        var settings = db.Get<ISettingsStore>();

        await settings.SetAsync("k", "one");
        // Setting an existing key replaces its value, not adds a second one.
        await settings.SetAsync("k", "two");
        await settings.SetAsync("other", "kept");
        Assert.Equal("two", await settings.GetAsync("k"));

        await settings.SetAsync("k", null);
        await settings.SetAsync("never", null);

        Assert.Null(await settings.GetAsync("k"));
        Assert.Equal("kept", await settings.GetAsync("other"));
    }

    [Fact]
    public async Task Downloads_upsert_on_title_source_and_chapter_id()
    {
        using var db = new TestDatabase();
        var store = db.Get<IDownloadStore>();
        // One timestamp is shared by every row, so only the key fields and the stored values
        // differ.
        var at = DateTimeOffset.UtcNow;

        await store.UpsertAsync(new DownloadedChapter { MangaId = "m1", SourceKey = "mangadex", SourceChapterId = "c1", FolderPath = "old", PageCount = 3, DownloadedAt = at });
        await store.UpsertAsync(new DownloadedChapter { MangaId = "m1", SourceKey = "mangadex", SourceChapterId = "c1", ChapterNumber = "1", FolderPath = "new", PageCount = 5, DownloadedAt = at });
        await store.UpsertAsync(new DownloadedChapter { MangaId = "m1", SourceKey = "toonily", SourceChapterId = "c1", FolderPath = "t", PageCount = 1, DownloadedAt = at });
        await store.UpsertAsync(new DownloadedChapter { MangaId = "m2", SourceKey = "mangadex", SourceChapterId = "c1", FolderPath = "x", PageCount = 1, DownloadedAt = at });

        var rows = await store.GetForMangaAsync("m1");
        Assert.Equal(2, rows.Count);
        var updated = rows.Single(r => r.SourceKey == "mangadex");
        Assert.Equal(("new", 5, "1"), (updated.FolderPath, updated.PageCount, updated.ChapterNumber));

        // Removal takes the same three-part key, so the "mangadex" row of "m1" and the row of "m2"
        // stay.
        await store.RemoveAsync("m1", "toonily", "c1");
        Assert.Equal("mangadex", Assert.Single(await store.GetForMangaAsync("m1")).SourceKey);
        Assert.Single(await store.GetForMangaAsync("m2"));
    }

    [Fact]
    public async Task Source_links_upsert_and_delete_by_title_and_source()
    {
        using var db = new TestDatabase();
        var store = db.Get<ISourceLinkStore>();
        // The first upsert carries NeedsPick and an error, so the test can see whether a later
        // upsert keeps them.
        var first = new SourceLink { MangaDexId = "m1", SourceKey = "toonily", SourceTitle = "Old", Status = SourceLinkStatus.NeedsPick, LastError = "boom" };
        await store.UpsertAsync(first);
        await store.UpsertAsync(new SourceLink { MangaDexId = "m1", SourceKey = "other", Status = SourceLinkStatus.NotFound });
        // Same title and source as the first link, with LastError left unset.
        var again = new SourceLink { MangaDexId = "m1", SourceKey = "toonily", SourceTitle = "New", MatchScore = 0.9, Status = SourceLinkStatus.Linked };
        await store.UpsertAsync(again);

        // The upsert writes the row's Id back into the object passed in, and the second upsert on
        // the same key gets the same Id.
        Assert.NotEqual(0, first.Id);
        Assert.Equal(first.Id, again.Id);
        var links = await store.GetLinksAsync("m1");
        Assert.Equal(2, links.Count);
        var link = links.Single(l => l.SourceKey == "toonily");
        // Every field now comes from the second object, including its unset LastError, so the old
        // "boom" is gone. The (string?) cast gives the expected tuple the same element types as
        // the actual one.
        Assert.Equal(("New", 0.9, SourceLinkStatus.Linked, (string?)null), (link.SourceTitle, link.MatchScore, link.Status, link.LastError));

        await store.DeleteAsync("m1", "toonily");
        // Deleting a source that has no link does nothing, so one link is left.
        await store.DeleteAsync("m1", "absent");
        Assert.Equal("other", Assert.Single(await store.GetLinksAsync("m1")).SourceKey);
    }

    [Fact]
    public async Task A_source_chapter_replace_keeps_the_first_of_a_repeated_id_and_sorts_unnumbered_last()
    {
        using var db = new TestDatabase();
        var store = db.Get<ISourceChapterStore>();
        var fetched = DateTimeOffset.UtcNow;
        // "gone" must vanish when this source is replaced, while the chapter under "other" must
        // survive it.
        await store.ReplaceAsync("m1", "toonily", [new SourceChapter { SourceChapterId = "gone", Number = 1 }], fetched);
        await store.ReplaceAsync("m1", "other", [new SourceChapter { SourceChapterId = "o1", Number = 1 }], fetched);

        // The input starts with an unnumbered chapter and repeats "c10". The stored result is
        // sorted by number with unnumbered chapters last, which gives c2, c10, extra, and keeps
        // only the first "c10", the one titled "first".
        await store.ReplaceAsync("m1", "toonily",
        [
            new SourceChapter { SourceChapterId = "extra", Title = "Side story" },
            new SourceChapter { SourceChapterId = "c10", Number = 10, Title = "first" },
            new SourceChapter { SourceChapterId = "c2", Number = 2, Url = "u2" },
            new SourceChapter { SourceChapterId = "c10", Number = 10, Title = "repeat" },
        ], fetched);

        var chapters = await store.GetAsync("m1", "toonily");
        Assert.Equal(["c2", "c10", "extra"], chapters.Select(c => c.SourceChapterId));
        Assert.Equal("first", chapters[1].Title);
        // MangaDexId is filled from the method's argument, even though the input chapters never
        // set it.
        Assert.All(chapters, c => Assert.Equal("m1", c.MangaDexId));
        Assert.Single(await store.GetAsync("m1", "other"));

        // Clearing one source leaves the other source's chapters of the same title alone.
        await store.ClearAsync("m1", "toonily");
        Assert.Empty(await store.GetAsync("m1", "toonily"));
        Assert.Single(await store.GetAsync("m1", "other"));
    }
}
