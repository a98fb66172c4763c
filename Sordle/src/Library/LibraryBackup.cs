/*
 * Serializes the user's lists and the saved progress of the titles on them into one JSON document,
 * and merges such a document back into the two stores. Export reads every list, groups their
 * entries by source so progress can be fetched in one batch per source, then writes a Backup
 * record to the file. Import validates the app marker and format number, resolves or creates each
 * list before adding its entries, and applies progress afterwards. Both directions share the
 * static serializer options, so the shape written is the shape read.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sordle.Core.Lists;
using Sordle.Core.Models;
using Sordle.Core.Progress;
using Sordle.Updates;

namespace Sordle.Library;

/// <summary>
/// Exports lists and per-title progress to one JSON file and imports them back. Covers are not
/// included, only their file names.
/// </summary>
public sealed class LibraryBackup(IListStore lists, IProgressStore progress)
{
    /// <summary>
    /// Version of the file format. Files with a higher version are refused on import.
    /// </summary>
    public const int FormatVersion = 1;

    /// <summary>
    /// Enums are written as their names rather than numbers, and case-insensitive property matching
    /// lets files whose key casing differs still be read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Uses the local date in year-month-day form. ExportAsync writes to whatever path it is given,
    /// not to this name.
    /// </summary>
    public static string SuggestedFileName() => $"Sordle-library-{DateTime.Now:yyyy-MM-dd}.json";

    /// <summary>
    /// Writes every list with its entries, plus the saved progress of each title on those lists.
    /// </summary>
    public async Task<Backup> ExportAsync(string path, CancellationToken cancellationToken = default)
    {
        var allLists = await lists.GetListsAsync(cancellationToken);
        var exported = new List<ExportedProgress>();

        // A title on several lists yields one id per source group because of Distinct. For
        // example, two lists that both hold title A and one list that also holds title B, all from
        // one source, produce a single group with ids A and B.
        foreach (var entries in allLists.SelectMany(l => l.Entries).GroupBy(e => e.Source))
        {
            var ids = entries.Select(e => e.SourceId).Distinct().ToList();
            // Only titles present in the returned map are exported, so the progress array can be
            // shorter than the number of entries.
            var found = await progress.GetManyAsync(entries.Key, ids, cancellationToken);
            exported.AddRange(found.Values.Select(p => new ExportedProgress(
                p.Source, p.SourceId, p.ChaptersRead, p.TotalChapters, p.ReaderMode, p.UpdatedAt)));
        }

        // Falls back to 0.0.0 when the assembly carries no version.
        var version = UpdateService.Display(typeof(LibraryBackup).Assembly.GetName().Version ?? new Version(0, 0, 0));
        var backup = new Backup(
            FormatVersion,
            "Sordle",
            version,
            DateTimeOffset.Now,
            allLists.Select(l => new ExportedList(l.Name, l.Kind, l.IsDefault,
                l.Entries.Select(e => new ExportedEntry(e.Source, e.SourceId, e.Title, e.CoverFileName, e.AddedAt)).ToList())).ToList(),
            exported);

        // File.Create overwrites an existing file at the path.
        await using var create = File.Create(path);
        await JsonSerializer.SerializeAsync(create, backup, Json, cancellationToken);

        return backup;
    }

    /// <summary>
    /// Lists are matched by kind and name, ignoring case, and created only when missing. Chapters
    /// read only ever go up; total chapters and reader mode are filled in only where none is set.
    /// </summary>
    public async Task<ImportSummary> ImportAsync(string path, CancellationToken cancellationToken = default)
    {
        Backup? backup;
        await using (var read = File.OpenRead(path))
        {
            // A JSON null literal deserializes to null, while malformed JSON throws JsonException
            // rather than the InvalidDataException below.
            backup = await JsonSerializer.DeserializeAsync<Backup>(read, Json, cancellationToken);
        }

        // A missing Lists key leaves the property null even though the record declares it
        // non-nullable.
        if (backup is null || backup.App != "Sordle" || backup.Lists is null)
            throw new InvalidDataException("This file is not a Sordle library export.");

        // Files with an equal or lower format number are accepted.
        if (backup.Format > FormatVersion)
            throw new InvalidDataException("This export comes from a newer Sordle. Update first, then import it.");

        // Copied into a mutable list so that lists created during this import can be found when a
        // later imported list has the same kind and name.
        var existingLists = (await lists.GetListsAsync(cancellationToken)).ToList();
        int listsCreated = 0, entriesAdded = 0, progressUpdated = 0;

        foreach (var imported in backup.Lists)
        {
            if (string.IsNullOrWhiteSpace(imported.Name))
                continue;

            // For example, an imported "  Reading " matches an existing "reading" of the same
            // kind, but not a list with that name of another kind.
            var target = existingLists.FirstOrDefault(l =>
                l.Kind == imported.Kind && string.Equals(l.Name, imported.Name.Trim(), StringComparison.OrdinalIgnoreCase));

            if (target is null)
            {
                // The lookup compares the trimmed name, as creation stores it.
                target = await lists.CreateListAsync(imported.Name.Trim(), imported.Kind, cancellationToken);
                existingLists.Add(target);
                listsCreated++;
            }

            foreach (var entry in imported.Entries ?? [])
            {
                if (string.IsNullOrWhiteSpace(entry.SourceId))
                    continue;

                // A missing title becomes an empty string, and an entry is counted only when the
                // store returns true.
                if (await lists.AddEntryAsync(target.Id, entry.Source, entry.SourceId, entry.Title ?? "", entry.CoverFileName, cancellationToken))
                    entriesAdded++;
            }
        }

        foreach (var p in backup.Progress ?? [])
        {
            if (string.IsNullOrWhiteSpace(p.SourceId))
                continue;

            // With no saved progress, chapters compare against 0 and the total and reader mode
            // count as unset.
            var current = await progress.GetAsync(p.Source, p.SourceId, cancellationToken);
            bool changed = false;

            // For example, a file value of 12.5 over a stored 10 is written, while 8 over 10 is
            // ignored. A value of 0 with nothing stored is not written.
            if (p.ChaptersRead is { } chaptersRead && chaptersRead > (current?.ChaptersRead ?? 0))
            {
                await progress.SetChaptersReadAsync(p.Source, p.SourceId, chaptersRead, cancellationToken);
                changed = true;
            }

            // An existing total is kept even if the file holds a different one.
            if (p.TotalChapters is { } total && current?.TotalChapters is null)
            {
                await progress.SetTotalChaptersAsync(p.Source, p.SourceId, total, cancellationToken);
                changed = true;
            }

            if (p.ReaderMode is { } mode && current?.ReaderMode is null)
            {
                await progress.SetReaderModeAsync(p.Source, p.SourceId, mode, cancellationToken);
                changed = true;
            }

            // A title is counted once, however many of its fields changed.
            if (changed)
                progressUpdated++;
        }

        return new ImportSummary(listsCreated, entriesAdded, progressUpdated);
    }

    /// <summary>
    /// These records define the file's keys. Renaming or retyping a property changes the format
    /// that FormatVersion describes.
    /// </summary>
    public sealed record Backup(int Format, string App, string Version, DateTimeOffset ExportedAt,
        List<ExportedList> Lists, List<ExportedProgress> Progress);

    public sealed record ExportedList(string Name, MediaKind Kind, bool IsDefault, List<ExportedEntry> Entries);

    public sealed record ExportedEntry(MediaSource Source, string SourceId, string Title, string? CoverFileName, DateTimeOffset AddedAt);

    /// <summary>
    /// Null fields mean the value is absent, and import then leaves the stored value unchanged.
    /// </summary>
    public sealed record ExportedProgress(MediaSource Source, string SourceId, double? ChaptersRead, int? TotalChapters, ReaderMode? ReaderMode, DateTimeOffset UpdatedAt);

    public sealed record ImportSummary(int ListsCreated, int EntriesAdded, int ProgressUpdated);
}
