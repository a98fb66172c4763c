/*
 * Reads and writes per-title reading progress rows keyed by media source and source id, opening a
 * fresh context from the factory for every call. Reads use no-tracking queries and return null, or
 * leave an id out, when no row exists. The three setters all go through one upsert. It loads or
 * creates the row, applies a single field change through a delegate, stamps UpdatedAt and saves.
 * Each setter therefore leaves the row's other fields as they were.
 */
using Microsoft.EntityFrameworkCore;
using Sordle.Core.Models;
using Sordle.Core.Progress;

namespace Sordle.Data;

/// <summary>
/// EF Core implementation of <see cref="IProgressStore"/>. One row per title / source, created on first
/// write.
/// </summary>
public sealed class ProgressStore : IProgressStore
{
    private readonly IDbContextFactory<SordleDbContext> _factory;
    /// <summary>
    /// Count of one, so only one upsert runs at a time in this instance. The store is registered as
    /// a singleton, so all writes through it share this lock.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public ProgressStore(IDbContextFactory<SordleDbContext> factory)
    {
        _factory = factory;
    }

    public async Task<TitleProgress?> GetAsync(MediaSource source, string sourceId, CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        return await db.TitleProgress.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Source == source && p.SourceId == sourceId, cancellationToken);
    }

    public async Task<IReadOnlyDictionary<string, TitleProgress>> GetManyAsync(
        MediaSource source, IEnumerable<string> sourceIds, CancellationToken cancellationToken = default)
    {
        // Duplicate ids are dropped before the IN query. Ids with no row are simply absent from
        // the returned dictionary, and an empty input yields an empty dictionary.
        var ids = sourceIds.Distinct().ToList();
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        var rows = await db.TitleProgress.AsNoTracking()
            .Where(p => p.Source == source && ids.Contains(p.SourceId))
            .ToListAsync(cancellationToken);
        // Keying by SourceId cannot collide, because the query covers one source and the unique
        // (Source, SourceId) index allows one row per pair.
        return rows.ToDictionary(r => r.SourceId);
    }

    public Task SetChaptersReadAsync(MediaSource source, string sourceId, double? chaptersRead, CancellationToken cancellationToken = default) =>
        UpsertAsync(source, sourceId, p => p.ChaptersRead = chaptersRead, cancellationToken);

    public Task SetTotalChaptersAsync(MediaSource source, string sourceId, int? totalChapters, CancellationToken cancellationToken = default) =>
        UpsertAsync(source, sourceId, p => p.TotalChapters = totalChapters, cancellationToken);

    public Task SetReaderModeAsync(MediaSource source, string sourceId, ReaderMode? mode, CancellationToken cancellationToken = default) =>
        UpsertAsync(source, sourceId, p => p.ReaderMode = mode, cancellationToken);

    /// <summary>
    /// Writes take turns, so two concurrent first writes for the same title cannot both insert the row.
    /// </summary>
    private async Task UpsertAsync(MediaSource source, string sourceId, Action<TitleProgress> apply, CancellationToken cancellationToken)
    {
        // Acquired before the try, so a cancelled wait throws without reaching the Release in
        // finally.
        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            await using var db = await _factory.CreateDbContextAsync(cancellationToken);
            var row = await db.TitleProgress.FirstOrDefaultAsync(
                p => p.Source == source && p.SourceId == sourceId, cancellationToken);
            if (row is null)
            {
                // A new row carries only the key fields; the other columns stay as the model
                // initialises them until a setter fills them.
                row = new TitleProgress { Source = source, SourceId = sourceId };
                db.TitleProgress.Add(row);
            }

            apply(row);
            // Set after apply, so every setter call refreshes the timestamp, even when the value
            // did not change.
            row.UpdatedAt = DateTimeOffset.UtcNow;
            await db.SaveChangesAsync(cancellationToken);
        }
        finally
        {
            _writeLock.Release();
        }
    }
}
