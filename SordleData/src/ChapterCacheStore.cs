/*
 * Stores cached series and their chapters through a context factory, opening a fresh database
 * context for each call so no tracked entities are shared between calls. Reads use no-tracking
 * queries. FindSeriesAsync looks up a series by source and source id, and its Id is the key
 * GetChaptersAsync filters on. SaveChaptersAsync creates or updates a series, merges incoming
 * chapters by source chapter id, and recomputes the latest chapter number before a single save.
 */
using Microsoft.EntityFrameworkCore;
using Sordle.Core.Caching;
using Sordle.Core.Models;

namespace Sordle.Data;

public sealed class ChapterCacheStore : IChapterCacheStore
{
    private readonly IDbContextFactory<SordleDbContext> _factory;

    public ChapterCacheStore(IDbContextFactory<SordleDbContext> factory) => _factory = factory;

    public async Task<CachedSeries?> FindSeriesAsync(MediaSource source, string sourceId,
        CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        return await db.CachedSeries.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Source == source && s.SourceId == sourceId, cancellationToken);
    }

    public async Task<IReadOnlyList<CachedChapter>> GetChaptersAsync(int cachedSeriesId,
        CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        var list = await db.CachedChapters.AsNoTracking()
            .Where(c => c.CachedSeriesId == cachedSeriesId)
            .ToListAsync(cancellationToken);
        // Sorting happens in memory after the query, so chapters come back newest published first.
        return list.OrderByDescending(c => c.PublishedAt).ToList();
    }

    public async Task ClearAllAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        // Chapter rows, which refer to a series through CachedSeriesId, are deleted before the
        // series rows; both deletes run straight against the database without loading entities.
        await db.CachedChapters.ExecuteDeleteAsync(cancellationToken);
        await db.CachedSeries.ExecuteDeleteAsync(cancellationToken);
    }

    public async Task<CachedSeries> SaveChaptersAsync(
        MediaSource source, string sourceId, string title,
        IEnumerable<CachedChapter> chapters, DateTimeOffset checkedAt,
        bool replace = false, CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);

        // Existing chapters are loaded with the series so the replace step and the duplicate check
        // below can see them.
        var series = await db.CachedSeries
            .Include(s => s.Chapters)
            .FirstOrDefaultAsync(s => s.Source == source && s.SourceId == sourceId, cancellationToken);

        if (series is null)
        {
            series = new CachedSeries
            {
                Source = source,
                SourceId = sourceId,
                Title = title,
                FetchedAt = checkedAt
            };
            db.CachedSeries.Add(series);
        }
        else
        {
            series.Title = title;
        }

        series.LastCheckedAt = checkedAt;

        // With replace, stored chapters are deleted and the collection is emptied, so the hash set
        // below starts empty and every distinct incoming chapter is added.
        if (replace && series.Chapters.Count > 0)
        {
            db.CachedChapters.RemoveRange(series.Chapters);
            series.Chapters.Clear();
        }

        var existing = series.Chapters.Select(c => c.SourceChapterId).ToHashSet();
        foreach (var chapter in chapters)
        {
            // Add returns false for an id already stored or seen earlier in this input, so only
            // the first occurrence is kept; with A stored and input A, B, A, only B is added.
            if (!existing.Add(chapter.SourceChapterId)) continue;
            chapter.FetchedAt = checkedAt;
            series.Chapters.Add(chapter);
        }

        // The latest chapter is the Number of the most recently published chapter, or null when
        // the series has no chapters.
        series.LatestChapter = series.Chapters
            .OrderByDescending(c => c.PublishedAt)
            .FirstOrDefault()?.Number;

        await db.SaveChangesAsync(cancellationToken);
        return series;
    }
}
