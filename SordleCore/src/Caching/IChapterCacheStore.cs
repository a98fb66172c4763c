/*
 * Persists cached series with their chapters, keyed by source and source id; the Id of a series
 * from FindSeriesAsync or SaveChaptersAsync is what GetChaptersAsync takes.
 */
using Sordle.Core.Models;

namespace Sordle.Core.Caching;

public interface IChapterCacheStore
{
    Task<CachedSeries?> FindSeriesAsync(MediaSource source, string sourceId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CachedChapter>> GetChaptersAsync(int cachedSeriesId, CancellationToken cancellationToken = default);
    Task ClearAllAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Callers supply checkedAt; replace defaults to false.
    /// </summary>
    Task<CachedSeries> SaveChaptersAsync(
        MediaSource source,
        string sourceId,
        string title,
        IEnumerable<CachedChapter> chapters,
        DateTimeOffset checkedAt,
        bool replace = false,
        CancellationToken cancellationToken = default);
}
