/*
 * Checks the list store against a real SQLite database that each test builds with its own
 * TestDatabase and disposes at the end, resolving IListStore from that database's services.
 * Default lists exist only after EnsureDefaultListsAsync runs, so tests that need them call it
 * first. The asserts fix the order GetListsAsync returns, refusal of a repeated title within one
 * list, what moving and deleting do to entries, and how GetTrackedTitlesAsync picks one list name
 * per title.
 */
using Microsoft.EntityFrameworkCore;
using Sordle.Core.Lists;
using Sordle.Core.Models;
using Sordle.Data;
using Sordle.Tests.Support;

namespace Sordle.Tests;

/// <summary>The list store over a real SQLite file: default lists, entries, moves, deletes, badges.</summary>
public class DataListStoreTests
{
    [Fact]
    public async Task Default_lists_are_created_once_and_come_first_then_custom_lists_newest_first()
    {
        using var db = new TestDatabase();
        var store = db.Get<IListStore>();
        await store.EnsureDefaultListsAsync();
        // The padded name comes back as "Older", so list names are stored trimmed.
        await store.CreateListAsync("  Older  ", MediaKind.Manga);
        await store.CreateListAsync("Newer", MediaKind.Anime);
        await store.EnsureDefaultListsAsync();

        var lists = await store.GetListsAsync();

        // Defaults come first in a fixed order, with one Planned, Dropped and Completed per kind,
        // and then custom lists newest first: "Newer" was created after "Older", so it comes
        // before it.
        Assert.Equal(
            ["Reading", "Watching", "Planned", "Planned", "Dropped", "Dropped", "Completed", "Completed", "Newer", "Older"],
            lists.Select(l => l.Name));
        // Of the eight defaults, four are Anime (Watching, Planned, Dropped, Completed), so
        // "Reading" is a Manga-only default.
        Assert.Equal(4, lists.Count(l => l.IsDefault && l.Kind == MediaKind.Anime));
    }

    [Fact]
    public async Task Adding_a_title_twice_to_one_list_is_refused_but_another_list_takes_it()
    {
        using var db = new TestDatabase();
        var store = db.Get<IListStore>();
        var a = await store.CreateListAsync("A", MediaKind.Manga);
        var b = await store.CreateListAsync("B", MediaKind.Manga);

        Assert.True(await store.AddEntryAsync(a.Id, MediaSource.MangaDex, "m1", "One", "c.jpg"));
        Assert.False(await store.AddEntryAsync(a.Id, MediaSource.MangaDex, "m1", "One again", null));
        // Uniqueness is per list, so another list accepts the same title.
        Assert.True(await store.AddEntryAsync(b.Id, MediaSource.MangaDex, "m1", "One", null));

        var lists = await store.GetListsAsync();
        Assert.Equal("One", Assert.Single(lists.Single(l => l.Id == a.Id).Entries).Title);
    }

    [Fact]
    public async Task Moving_changes_the_list_and_a_target_already_holding_the_title_drops_the_old_row()
    {
        using var db = new TestDatabase();
        var store = db.Get<IListStore>();
        var a = await store.CreateListAsync("A", MediaKind.Manga);
        var b = await store.CreateListAsync("B", MediaKind.Manga);
        var c = await store.CreateListAsync("C", MediaKind.Manga);
        await store.AddEntryAsync(a.Id, MediaSource.MangaDex, "m1", "One", null);
        // C holds "m1" before any move, so that the second move lands on a list that already has
        // the title.
        await store.AddEntryAsync(c.Id, MediaSource.MangaDex, "m1", "One", null);
        // A holds only the one entry, so Entries[0] is that entry.
        var entryId = (await store.GetListsAsync()).Single(l => l.Id == a.Id).Entries[0].Id;

        await store.MoveEntryAsync(entryId, b.Id);
        var afterFirst = await store.GetListsAsync();
        Assert.Empty(afterFirst.Single(l => l.Id == a.Id).Entries);
        Assert.Equal(entryId, Assert.Single(afterFirst.Single(l => l.Id == b.Id).Entries).Id);

        // C already holds "m1", so the moved row is dropped instead of giving C a second copy: B
        // empties and C still has a single entry.
        await store.MoveEntryAsync(entryId, c.Id);
        var afterSecond = await store.GetListsAsync();
        Assert.Empty(afterSecond.Single(l => l.Id == b.Id).Entries);
        Assert.Single(afterSecond.Single(l => l.Id == c.Id).Entries);
    }

    [Fact]
    public async Task A_default_list_is_never_deleted_and_a_deleted_list_takes_its_entries()
    {
        using var db = new TestDatabase();
        var store = db.Get<IListStore>();
        await store.EnsureDefaultListsAsync();
        var reading = (await store.GetListsAsync()).First(l => l.Name == "Reading");
        var custom = await store.CreateListAsync("Mine", MediaKind.Manga);
        await store.AddEntryAsync(reading.Id, MediaSource.MangaDex, "m1", "One", null);
        await store.AddEntryAsync(custom.Id, MediaSource.MangaDex, "m2", "Two", null);

        await store.DeleteListAsync(reading.Id);
        await store.DeleteListAsync(custom.Id);

        var lists = await store.GetListsAsync();
        Assert.Contains(lists, l => l.Id == reading.Id);
        Assert.DoesNotContain(lists, l => l.Id == custom.Id);
        // The deleted list's entries can no longer be reached through the store, so the table is
        // read directly: only "m1" is left, which shows that "m2" went with its list.
        await using var ctx = await db.Get<IDbContextFactory<SordleDbContext>>().CreateDbContextAsync();
        Assert.Equal(["m1"], await ctx.UserListEntries.Select(e => e.SourceId).ToListAsync());
    }

    [Fact]
    public async Task Tracked_titles_map_each_title_of_a_kind_to_its_best_list()
    {
        using var db = new TestDatabase();
        var store = db.Get<IListStore>();
        await store.EnsureDefaultListsAsync();
        var older = await store.CreateListAsync("Older", MediaKind.Manga);
        var newer = await store.CreateListAsync("Newer", MediaKind.Manga);
        var lists = await store.GetListsAsync();
        // Names such as Planned and Completed exist once per kind, so the lookup needs both the
        // name and the kind.
        int Id(string name, MediaKind kind) => lists.First(l => l.Name == name && l.Kind == kind).Id;
        // "m1" sits in Older, Completed and Planned, and the expected answer is Planned. "m2" sits
        // in Older and Newer, and the answer is Newer. In both cases it is the list GetListsAsync
        // puts first among those that hold the title.
        await store.AddEntryAsync(older.Id, MediaSource.MangaDex, "m1", "One", null);
        await store.AddEntryAsync(Id("Completed", MediaKind.Manga), MediaSource.MangaDex, "m1", "One", null);
        await store.AddEntryAsync(Id("Planned", MediaKind.Manga), MediaSource.MangaDex, "m1", "One", null);
        await store.AddEntryAsync(older.Id, MediaSource.MangaDex, "m2", "Two", null);
        await store.AddEntryAsync(newer.Id, MediaSource.MangaDex, "m2", "Two", null);
        await store.AddEntryAsync(Id("Watching", MediaKind.Anime), MediaSource.AniList, "a1", "Anime", null);

        var manga = await store.GetTrackedTitlesAsync(MediaKind.Manga);

        Assert.Equal(2, manga.Count);
        Assert.Equal("Planned", manga["m1"]);
        Assert.Equal("Newer", manga["m2"]);
        Assert.Equal("Watching", Assert.Single(await store.GetTrackedTitlesAsync(MediaKind.Anime)).Value);
    }
}
