using Sordle.Core.Models;

namespace Sordle.Core.Sources;

/// <summary>
/// Persistence for <see cref="SourceChapter"/> rows, keyed by MangaDex manga
/// id and source registration key.
/// </summary>
public interface ISourceChapterStore
{
    /// <summary>All cached chapters for one manga on one source.</summary>
    Task<IReadOnlyList<SourceChapter>> GetAsync(
        string mangaDexId,
        string sourceKey,
        CancellationToken cancellationToken = default);

    /// <summary>Replace the cached chapter list for one manga on one source.</summary>
    Task ReplaceAsync(
        string mangaDexId,
        string sourceKey,
        IEnumerable<SourceChapter> chapters,
        DateTimeOffset fetchedAt,
        CancellationToken cancellationToken = default);

    /// <summary>Drop every cached chapter for one manga on one source.</summary>
    Task ClearAsync(string mangaDexId, string sourceKey, CancellationToken cancellationToken = default);
}
