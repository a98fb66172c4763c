/*
 * Persists two kinds of per-title records keyed by a MangaDex id and a source key: links to the
 * matching title on another source, and the chapter list fetched from that source. Every method
 * opens its own context. Link writes find-or-insert by the pair and copy every field from the
 * caller's object. Chapter writes replace the whole list for the pair inside one transaction, and
 * deletes run as set-based statements without loading rows.
 */
using Microsoft.EntityFrameworkCore;
using Sordle.Core.Models;
using Sordle.Core.Sources;

namespace Sordle.Data;

/// <summary>EF Core storage for source links.</summary>
public sealed class SourceLinkStore : ISourceLinkStore
{
    private readonly IDbContextFactory<SordleDbContext> _factory;

    public SourceLinkStore(IDbContextFactory<SordleDbContext> factory) => _factory = factory;

    public async Task<IReadOnlyList<SourceLink>> GetLinksAsync(string mangaDexId, CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        // Returns every source's link for the title, which may be an empty list.
        return await db.SourceLinks.AsNoTracking()
            .Where(l => l.MangaDexId == mangaDexId)
            .ToListAsync(cancellationToken);
    }

    public async Task UpsertAsync(SourceLink link, CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        var row = await db.SourceLinks.FirstOrDefaultAsync(
            l => l.MangaDexId == link.MangaDexId && l.SourceKey == link.SourceKey, cancellationToken);

        if (row is null)
        {
            row = new SourceLink { MangaDexId = link.MangaDexId, SourceKey = link.SourceKey };
            db.SourceLinks.Add(row);
        }

        // Every field other than the key pair is overwritten, so null values in the incoming link
        // replace the stored ones.
        row.SourceMangaId = link.SourceMangaId;
        row.SourceUrl = link.SourceUrl;
        row.SourceTitle = link.SourceTitle;
        row.MatchScore = link.MatchScore;
        row.UserConfirmed = link.UserConfirmed;
        row.Status = link.Status;
        row.LinkedAt = link.LinkedAt;
        row.LastCheckedAt = link.LastCheckedAt;
        row.LastError = link.LastError;

        await db.SaveChangesAsync(cancellationToken);
        // The Id, whether newly generated or already stored, is written back to the caller's
        // object after the save.
        link.Id = row.Id;
    }

    public async Task DeleteAsync(string mangaDexId, string sourceKey, CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        // ExecuteDeleteAsync issues the DELETE directly with no SaveChanges. A pair with no row
        // deletes nothing, and the title's stored chapters are not touched.
        await db.SourceLinks
            .Where(l => l.MangaDexId == mangaDexId && l.SourceKey == sourceKey)
            .ExecuteDeleteAsync(cancellationToken);
    }
}

/// <summary>EF Core storage for the per-title chapter catalogue.</summary>
public sealed class SourceChapterStore : ISourceChapterStore
{
    private readonly IDbContextFactory<SordleDbContext> _factory;

    public SourceChapterStore(IDbContextFactory<SordleDbContext> factory) => _factory = factory;

    public async Task<IReadOnlyList<SourceChapter>> GetAsync(
        string mangaDexId, string sourceKey, CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        // Sorted in memory after loading. For numbers 2, null and 1.5 the result is 1.5, 2, then
        // the unnumbered chapter; OrderBy is stable, so ties keep the order the database returned.
        var rows = await db.SourceChapters.AsNoTracking()
            .Where(c => c.MangaDexId == mangaDexId && c.SourceKey == sourceKey)
            .ToListAsync(cancellationToken);
        // Numeric chapter order, unnumbered extras at the end - the order a reader expects.
        return rows.OrderBy(c => c.Number ?? double.MaxValue).ToList();
    }

    public async Task ReplaceAsync(
        string mangaDexId, string sourceKey, IEnumerable<SourceChapter> chapters, DateTimeOffset fetchedAt,
        CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        // The delete and the inserts commit together. If the save fails or is cancelled, disposing
        // the uncommitted transaction rolls it back and the old list stays.
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);

        // Runs at once inside the transaction, before the new rows are added. An empty chapters
        // sequence leaves the pair with no chapters at all.
        await db.SourceChapters
            .Where(c => c.MangaDexId == mangaDexId && c.SourceKey == sourceKey)
            .ExecuteDeleteAsync(cancellationToken);

        // Some sources return the same id twice across pages; keep the first.
        var seen = new HashSet<string>();
        foreach (var chapter in chapters)
        {
            // For ids a, b, a only two rows are added, and a takes the first item's fields.
            if (!seen.Add(chapter.SourceChapterId))
                continue;
            // Key fields come from the parameters rather than the incoming items, and every row
            // gets the same FetchedAt.
            db.SourceChapters.Add(new SourceChapter
            {
                MangaDexId = mangaDexId,
                SourceKey = sourceKey,
                SourceChapterId = chapter.SourceChapterId,
                Number = chapter.Number,
                NumberText = chapter.NumberText,
                Title = chapter.Title,
                Url = chapter.Url,
                PublishedAt = chapter.PublishedAt,
                FetchedAt = fetchedAt
            });
        }

        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    public async Task ClearAsync(string mangaDexId, string sourceKey, CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        // The same delete as in ReplaceAsync, but without a transaction, so it commits at once.
        await db.SourceChapters
            .Where(c => c.MangaDexId == mangaDexId && c.SourceKey == sourceKey)
            .ExecuteDeleteAsync(cancellationToken);
    }
}
