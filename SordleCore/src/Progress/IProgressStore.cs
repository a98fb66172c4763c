/*
 * Reads and writes per-title progress keyed by source and source id; each setter targets one field
 * and takes a nullable value.
 */
using Sordle.Core.Models;

namespace Sordle.Core.Progress;

public interface IProgressStore
{
    Task<TitleProgress?> GetAsync(MediaSource source, string sourceId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Looks up ids from one source at once; the result is keyed by source id.
    /// </summary>
    Task<IReadOnlyDictionary<string, TitleProgress>> GetManyAsync(MediaSource source, IEnumerable<string> sourceIds, CancellationToken cancellationToken = default);

    Task SetChaptersReadAsync(MediaSource source, string sourceId, double? chaptersRead, CancellationToken cancellationToken = default);
    Task SetTotalChaptersAsync(MediaSource source, string sourceId, int? totalChapters, CancellationToken cancellationToken = default);
    Task SetReaderModeAsync(MediaSource source, string sourceId, ReaderMode? mode, CancellationToken cancellationToken = default);
}
