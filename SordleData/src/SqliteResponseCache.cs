/*
 * Keeps JSON-serialized values in a database table keyed by string, each row carrying a fetch time
 * and an expiry. GetOrFetchAsync reads through GetAsync, and on a miss calls the supplied fetch
 * delegate and writes the result back through SetAsync. Each operation opens and disposes its own
 * context from the factory, so no tracked state is shared between calls.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Sordle.Core.Caching;
using Sordle.Core.Models;

namespace Sordle.Data;

/// <summary>
/// Persistent <see cref="IResponseCache"/> backed by <see cref="SordleDbContext.CacheEntries"/>.
/// Values are serialized with <see cref="System.Text.Json"/>; entries past their
/// <see cref="CacheEntry.ExpiresAt"/> are treated as misses.
///
/// One short-lived <see cref="SordleDbContext"/> is created per operation, so concurrent
/// callers are safe.
/// </summary>
public sealed class SqliteResponseCache : IResponseCache
{
    private readonly IDbContextFactory<SordleDbContext> _factory;

    public SqliteResponseCache(IDbContextFactory<SordleDbContext> factory)
    {
        _factory = factory;
    }

    public async Task<T?> GetAsync<T>(string key, CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        // No tracking is needed because this path only reads the row.
        var entry = await db.CacheEntries.AsNoTracking()
            .FirstOrDefaultAsync(e => e.Key == key, cancellationToken);

        // An entry whose expiry equals the current instant already counts as expired; expired rows
        // stay in the table and are later overwritten by SetAsync.
        if (entry is null || entry.ExpiresAt <= DateTimeOffset.UtcNow)
            return default;

        return JsonSerializer.Deserialize<T>(entry.Payload);
    }

    public async Task SetAsync<T>(
        string key,
        T value,
        TimeSpan ttl,
        CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        var now = DateTimeOffset.UtcNow;
        var payload = JsonSerializer.Serialize(value);

        // Loaded with tracking so that the property changes in the else branch are saved by
        // SaveChangesAsync.
        var existing = await db.CacheEntries
            .FirstOrDefaultAsync(e => e.Key == key, cancellationToken);

        if (existing is null)
        {
            db.CacheEntries.Add(new CacheEntry
            {
                Key = key,
                Payload = payload,
                FetchedAt = now,
                ExpiresAt = now + ttl,
            });
        }
        else
        {
            existing.Payload = payload;
            existing.FetchedAt = now;
            // For example, a one-hour ttl written at 10:00 expires at 11:00.
            existing.ExpiresAt = now + ttl;
        }

        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task<T> GetOrFetchAsync<T>(
        string key,
        TimeSpan ttl,
        Func<CancellationToken, Task<T>> fetch,
        CancellationToken cancellationToken = default)
    {
        var cached = await GetAsync<T>(key, cancellationToken);
        // Any null result, whether from no row, an expired row or a stored JSON null, leads to a
        // new fetch.
        if (cached is not null)
            return cached;

        var fresh = await fetch(cancellationToken);
        await SetAsync(key, fresh, ttl, cancellationToken);
        return fresh;
    }
}
