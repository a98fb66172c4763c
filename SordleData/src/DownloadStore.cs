/*
 * Records downloaded chapters, each identified by manga id, source key and source chapter id,
 * opening a new database context for every call.
 */
using Microsoft.EntityFrameworkCore;
using Sordle.Core.Downloads;
using Sordle.Core.Models;

namespace Sordle.Data;

public sealed class DownloadStore : IDownloadStore
{
    private readonly IDbContextFactory<SordleDbContext> _factory;

    public DownloadStore(IDbContextFactory<SordleDbContext> factory) => _factory = factory;

    public async Task<IReadOnlyList<DownloadedChapter>> GetForMangaAsync(string mangaId,
        CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        // Untracked read; a manga with no downloads yields an empty list.
        return await db.DownloadedChapters.AsNoTracking()
            .Where(d => d.MangaId == mangaId)
            .ToListAsync(cancellationToken);
    }

    public async Task UpsertAsync(DownloadedChapter download, CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        // The same three-part key used by RemoveAsync decides whether this is an insert or an
        // update.
        var existing = await db.DownloadedChapters.FirstOrDefaultAsync(
            d => d.MangaId == download.MangaId
              && d.SourceKey == download.SourceKey
              && d.SourceChapterId == download.SourceChapterId, cancellationToken);

        if (existing is null)
        {
            db.DownloadedChapters.Add(download);
        }
        else
        {
            // Only these four fields are copied; the key fields already match.
            existing.ChapterNumber = download.ChapterNumber;
            existing.FolderPath = download.FolderPath;
            existing.PageCount = download.PageCount;
            existing.DownloadedAt = download.DownloadedAt;
        }

        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task RemoveAsync(string mangaId, string sourceKey, string sourceChapterId,
        CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        // Deletes directly in the database; no matching row simply deletes nothing.
        await db.DownloadedChapters
            .Where(d => d.MangaId == mangaId && d.SourceKey == sourceKey && d.SourceChapterId == sourceChapterId)
            .ExecuteDeleteAsync(cancellationToken);
    }
}
