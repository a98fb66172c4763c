/*
 * Checks LibraryBackup by exporting a JSON file from one real SQLite database and importing it
 * into another; xUnit builds a new instance per test, so each test gets fresh databases, disposed
 * afterwards. BackupOver creates the default lists first, because imported lists are matched
 * against existing ones by kind and name. WriteFile lets a test import hand-written JSON. Describe
 * flattens each database into sorted strings, so two databases compare equal whatever their ids.
 */
using Sordle.Core.Lists;
using Sordle.Core.Models;
using Sordle.Core.Progress;
using Sordle.Library;
using Sordle.Tests.Support;

namespace Sordle.Tests;

/// <summary>Export to a JSON file and import back, over real SQLite databases.</summary>
public sealed class LibraryBackupTests : IDisposable
{
    private readonly TestDatabase _source = new();
    private readonly TestDatabase _target = new();

    public void Dispose()
    {
        _source.Dispose();
        _target.Dispose();
    }

    /// <summary>The backup over a database with its default lists, as the app starts it.</summary>
    private static async Task<LibraryBackup> BackupOver(TestDatabase db)
    {
        await db.Get<IListStore>().EnsureDefaultListsAsync();
        return new LibraryBackup(db.Get<IListStore>(), db.Get<IProgressStore>());
    }

    /// <summary>
    /// Lists are ordered by kind then name and entries by source id, and each line includes the
    /// cover file name, so a lost cover shows up as a difference.
    /// </summary>
    private static async Task<List<string>> Describe(TestDatabase db) =>
        [.. (await db.Get<IListStore>().GetListsAsync()).OrderBy(l => l.Kind).ThenBy(l => l.Name)
            .Select(l => $"{l.Kind}/{l.Name}: " + string.Join(", ", l.Entries.OrderBy(e => e.SourceId)
                .Select(e => $"{e.Source}:{e.SourceId}:{e.Title}:{e.CoverFileName}")))];

    private string WriteFile(string json)
    {
        // A GUID file name keeps several files written in one test from overwriting each other.
        var path = Path.Combine(_target.Folder, Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, json);
        return path;
    }

    [Fact]
    public async Task ExportThenImportRestoresTheLibraryOnceOnly()
    {
        var export = await BackupOver(_source);
        var lists = _source.Get<IListStore>();
        var progress = _source.Get<IProgressStore>();
        var all = await lists.GetListsAsync();
        int reading = all.Single(l => l.Name == "Reading").Id, watching = all.Single(l => l.Name == "Watching").Id;
        var favourites = await lists.CreateListAsync("Favourites", MediaKind.Manga);
        await lists.AddEntryAsync(reading, MediaSource.MangaDex, "m-1", "Blue Period", "m-1.jpg");
        // The same title in two lists must come back in both after import.
        await lists.AddEntryAsync(favourites.Id, MediaSource.MangaDex, "m-1", "Blue Period", "m-1.jpg");
        await lists.AddEntryAsync(favourites.Id, MediaSource.MangaDex, "m-2", "Dorohedoro", null);
        await lists.AddEntryAsync(watching, MediaSource.AniList, "21", "One Piece", "https://img.example/21.jpg");
        await progress.SetChaptersReadAsync(MediaSource.MangaDex, "m-1", 12.5);
        await progress.SetTotalChaptersAsync(MediaSource.MangaDex, "m-1", 40);
        await progress.SetReaderModeAsync(MediaSource.MangaDex, "m-1", ReaderMode.Vertical);
        await progress.SetChaptersReadAsync(MediaSource.AniList, "21", 3);
        var path = Path.Combine(_source.Folder, LibraryBackup.SuggestedFileName());

        await export.ExportAsync(path);
        var import = await BackupOver(_target);
        var first = await import.ImportAsync(path);
        var second = await import.ImportAsync(path);

        // The target already has the defaults, so the first import brings one new list
        // (Favourites), four entries and two progress rows. Importing the same file again adds
        // nothing.
        Assert.Equal(new LibraryBackup.ImportSummary(1, 4, 2), first);
        Assert.Equal(new LibraryBackup.ImportSummary(0, 0, 0), second);
        Assert.Equal(await Describe(_source), await Describe(_target));
        var restored = await _target.Get<IProgressStore>().GetAsync(MediaSource.MangaDex, "m-1");
        Assert.Equal((12.5, 40, ReaderMode.Vertical), (restored!.ChaptersRead, restored.TotalChapters, restored.ReaderMode));
        Assert.Equal(3, (await _target.Get<IProgressStore>().GetAsync(MediaSource.AniList, "21"))!.ChaptersRead);
    }

    [Fact]
    public async Task ImportOnlyRaisesProgressAndFillsWhatIsUnset()
    {
        var import = await BackupOver(_target);
        var progress = _target.Get<IProgressStore>();
        // "ahead" has 12.5 read and a total of 30 locally, and the file offers 10, 50 and Paged.
        // Only the unset reader mode is taken, because a lower read count does not win and an
        // already-set total is kept. "behind" rises from 3 to 14. Both rows changed, so
        // ProgressUpdated is 2.
        await progress.SetChaptersReadAsync(MediaSource.MangaDex, "ahead", 12.5);
        await progress.SetTotalChaptersAsync(MediaSource.MangaDex, "ahead", 30);
        await progress.SetChaptersReadAsync(MediaSource.MangaDex, "behind", 3);
        var path = WriteFile("""
            { "format": 1, "app": "Sordle", "lists": [], "progress": [
              { "source": "MangaDex", "sourceId": "ahead", "chaptersRead": 10, "totalChapters": 50, "readerMode": "Paged" },
              { "source": "MangaDex", "sourceId": "behind", "chaptersRead": 14 } ] }
            """);

        var summary = await import.ImportAsync(path);

        var ahead = await progress.GetAsync(MediaSource.MangaDex, "ahead");
        Assert.Equal((12.5, 30, ReaderMode.Paged), (ahead!.ChaptersRead, ahead.TotalChapters, ahead.ReaderMode));
        Assert.Equal(14, (await progress.GetAsync(MediaSource.MangaDex, "behind"))!.ChaptersRead);
        Assert.Equal(2, summary.ProgressUpdated);
    }

    [Fact]
    public async Task ImportMatchesListsByKindAndTrimmedNameIgnoringCase()
    {
        var import = await BackupOver(_target);
        var path = WriteFile("""
            { "format": 1, "app": "Sordle", "lists": [
              { "name": " reading ", "kind": "Manga", "entries": [ { "source": "MangaDex", "sourceId": "m-1", "title": "A" } ] },
              { "name": "Reading", "kind": "Anime", "entries": [] },
              { "name": " Extras ", "kind": "Manga", "entries": [] } ] }
            """);

        // " reading " as Manga matches the default Reading list and takes its entry. "Reading" as
        // Anime has no default to match, so it is created, and " Extras " is created with its name
        // trimmed, which makes two lists and one entry.
        var first = await import.ImportAsync(path);
        var second = await import.ImportAsync(path);

        Assert.Equal(new LibraryBackup.ImportSummary(2, 1, 0), first);
        Assert.Equal(new LibraryBackup.ImportSummary(0, 0, 0), second);
        var lists = await _target.Get<IListStore>().GetListsAsync();
        Assert.Equal("m-1", Assert.Single(lists.Single(l => l.Name == "Reading" && l.Kind == MediaKind.Manga).Entries).SourceId);
        Assert.Single(lists, l => l.Name == "Extras");
    }

    [Fact]
    public async Task ImportRefusesNewerFormatsAndOtherApps()
    {
        var import = await BackupOver(_target);
        var before = await Describe(_target);

        await Assert.ThrowsAsync<InvalidDataException>(() => import.ImportAsync(WriteFile(
            """{ "format": 2, "app": "Sordle", "lists": [ { "name": "New", "kind": "Manga", "entries": [] } ] }""")));
        await Assert.ThrowsAsync<InvalidDataException>(() => import.ImportAsync(WriteFile(
            """{ "format": 1, "app": "Tachiyomi", "lists": [ { "name": "New", "kind": "Manga", "entries": [] } ] }""")));
        Assert.Equal(before, await Describe(_target));
    }
}
