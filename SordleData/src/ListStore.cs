/*
 * Stores user media lists and their entries through EF Core, creating a fresh context from the
 * injected factory in each method and disposing it on return, so calls share no tracked state.
 * EnsureDefaultListsAsync seeds the built-in status lists for manga and anime. DefaultRank sets
 * one ordering that both GetListsAsync and GetTrackedTitlesAsync use. The entry methods check for
 * a duplicate (list, source, source id) before they insert or move a row.
 */
using Microsoft.EntityFrameworkCore;
using Sordle.Core.Lists;
using Sordle.Core.Models;

namespace Sordle.Data;

/// <summary>EF Core-backed list store (SQLite). Opens a short-lived context per call.</summary>
public sealed class ListStore : IListStore
{
    private readonly IDbContextFactory<SordleDbContext> _factory;

    /// <summary>
    /// Seed lists matched by kind and name together, so "Planned" for manga and "Planned" for anime
    /// are separate lists.
    /// </summary>
    private static readonly (MediaKind Kind, string Name)[] Defaults =
    [
        (MediaKind.Manga, "Reading"), (MediaKind.Manga, "Planned"), (MediaKind.Manga, "Dropped"), (MediaKind.Manga, "Completed"),
        (MediaKind.Anime, "Watching"), (MediaKind.Anime, "Planned"), (MediaKind.Anime, "Dropped"), (MediaKind.Anime, "Completed"),
    ];

    public ListStore(IDbContextFactory<SordleDbContext> factory) => _factory = factory;

    public async Task EnsureDefaultListsAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        // Only default lists are loaded, so a custom list with the same name does not stop a
        // default one from being seeded.
        var existing = await db.UserLists.Where(l => l.IsDefault).ToListAsync(cancellationToken);
        var now = DateTimeOffset.UtcNow;
        var added = false;
        foreach (var (kind, name) in Defaults)
        {
            if (existing.Any(l => l.Kind == kind && l.Name == name)) continue;
            db.UserLists.Add(new UserList { Name = name, Kind = kind, IsDefault = true, CreatedAt = now });
            added = true;
        }
        // Saves only when something was added, so repeated calls after the first do no write.
        if (added) await db.SaveChangesAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<UserList>> GetListsAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        var all = await db.UserLists.AsNoTracking().Include(l => l.Entries).ToListAsync(cancellationToken);
        // Sorting runs in memory after the load. Example: Reading (rank 0) comes before Planned
        // (1), and custom lists (int.MaxValue) come last, newest first.
        return all.OrderBy(DefaultRank).ThenByDescending(l => l.CreatedAt).ToList();
    }

    public async Task<IReadOnlyDictionary<string, string>> GetTrackedTitlesAsync(MediaKind kind, CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        // Pairs each entry with its owning list, keeping only lists of the requested kind.
        var rows = await db.UserListEntries.AsNoTracking()
            .Join(db.UserLists.Where(l => l.Kind == kind), e => e.UserListId, l => l.Id, (e, l) => new { e.SourceId, List = l })
            .ToListAsync(cancellationToken);
        // Keys on SourceId alone, so a title in several lists yields one name. Example: a title in
        // Completed (3) and in a custom list maps to "Completed"; a title in two custom lists maps
        // to the newer list.
        return rows.GroupBy(r => r.SourceId)
                   .ToDictionary(g => g.Key, g => g.OrderBy(r => DefaultRank(r.List)).ThenByDescending(r => r.List.CreatedAt).First().List.Name);
    }

    /// <summary>
    /// Default lists with an unknown name rank 98, which still places them ahead of every custom
    /// list.
    /// </summary>
    private static int DefaultRank(UserList list)
        => !list.IsDefault ? int.MaxValue
         : list.Name switch { "Reading" or "Watching" => 0, "Planned" => 1, "Dropped" => 2, "Completed" => 3, _ => 98 };

    public async Task<UserList> CreateListAsync(string name, MediaKind kind, CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        // The name is trimmed, and IsDefault is left unset, so DeleteListAsync will later accept
        // this list.
        var list = new UserList { Name = name.Trim(), Kind = kind, CreatedAt = DateTimeOffset.UtcNow };
        db.UserLists.Add(list);
        await db.SaveChangesAsync(cancellationToken);
        return list;
    }

    public async Task<bool> AddEntryAsync(int listId, MediaSource source, string sourceId, string title, string? coverFileName, CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        // Duplicates are judged by list, source and source id only; a differing title or cover
        // still counts as present, and the method returns false.
        var exists = await db.UserListEntries.AnyAsync(x => x.UserListId == listId && x.Source == source && x.SourceId == sourceId, cancellationToken);
        if (exists) return false;
        db.UserListEntries.Add(new UserListEntry { UserListId = listId, Source = source, SourceId = sourceId, Title = title, CoverFileName = coverFileName, AddedAt = DateTimeOffset.UtcNow });
        await db.SaveChangesAsync(cancellationToken);
        return true;
    }

    public async Task DeleteListAsync(int listId, CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        var list = await db.UserLists.FirstOrDefaultAsync(l => l.Id == listId, cancellationToken);
        // An unknown id or a default list is ignored without an error.
        if (list is not null && !list.IsDefault)
        {
            db.UserLists.Remove(list);
            await db.SaveChangesAsync(cancellationToken);
        }
    }

    public async Task RemoveEntryAsync(int entryId, CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        var entry = await db.UserListEntries.FirstOrDefaultAsync(x => x.Id == entryId, cancellationToken);
        // An unknown entry id is a silent no-op.
        if (entry is not null) { db.UserListEntries.Remove(entry); await db.SaveChangesAsync(cancellationToken); }
    }

    public async Task MoveEntryAsync(int entryId, int targetListId, CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        var entry = await db.UserListEntries.FirstOrDefaultAsync(x => x.Id == entryId, cancellationToken);
        // Nothing changes when the entry is missing or already in the target list.
        if (entry is null || entry.UserListId == targetListId) return;
        // The target already holds this title → just drop the old row (it stays in that other list).
        var already = await db.UserListEntries.AnyAsync(x => x.UserListId == targetListId && x.Source == entry.Source && x.SourceId == entry.SourceId, cancellationToken);
        if (already) db.UserListEntries.Remove(entry);
        else entry.UserListId = targetListId;
        await db.SaveChangesAsync(cancellationToken);
    }
}
