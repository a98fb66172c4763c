/*
 * Stores string settings by key and opens one context per call. A missing row reads as null and
 * writing null deletes the row, so null and absent mean the same thing.
 */
using Microsoft.EntityFrameworkCore;
using Sordle.Core.Models;
using Sordle.Core.Settings;

namespace Sordle.Data;

/// <summary>EF Core implementation of <see cref="ISettingsStore"/>. Keys are PK-probed, so any number of keys stays cheap.</summary>
public sealed class SettingsStore : ISettingsStore
{
    private readonly IDbContextFactory<SordleDbContext> _factory;

    public SettingsStore(IDbContextFactory<SordleDbContext> factory)
    {
        _factory = factory;
    }

    public async Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        // No tracking is needed, since the row is only read.
        var row = await db.AppSettings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == key, cancellationToken);
        return row?.Value;
    }

    public async Task SetAsync(string key, string? value, CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        var row = await db.AppSettings.FirstOrDefaultAsync(s => s.Key == key, cancellationToken);
        // A null value removes any existing row, a new key inserts, and an existing key updates in
        // place. Writing null for an absent key saves with nothing pending.
        if (value is null)
        {
            if (row is not null) db.AppSettings.Remove(row);
        }
        else if (row is null)
        {
            db.AppSettings.Add(new AppSetting { Key = key, Value = value });
        }
        else
        {
            row.Value = value;
        }

        await db.SaveChangesAsync(cancellationToken);
    }
}
