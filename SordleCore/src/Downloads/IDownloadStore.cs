/*
 * Records downloaded chapters per manga id; RemoveAsync identifies one record by manga id, source
 * key and source chapter id.
 */
using Sordle.Core.Models;

namespace Sordle.Core.Downloads;

public interface IDownloadStore
{
    Task<IReadOnlyList<DownloadedChapter>> GetForMangaAsync(string mangaId, CancellationToken cancellationToken = default);
    Task UpsertAsync(DownloadedChapter download, CancellationToken cancellationToken = default);
    Task RemoveAsync(string mangaId, string sourceKey, string sourceChapterId, CancellationToken cancellationToken = default);
}
