using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Sordle.Data;

namespace Sordle.Tests.Support;

/// <summary>
/// A real SQLite file database in a temp folder, created the way the app creates it:
/// <c>AddSordleData(path)</c>, then <c>EnsureCreated</c>. Add more registrations to
/// <see cref="Services"/> before reading <see cref="Provider"/>.
/// </summary>
public sealed class TestDatabase : IDisposable
{
    private ServiceProvider? _provider;

    public TestDatabase()
    {
        Folder = Path.Combine(Path.GetTempPath(), "sordle-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        Services.AddSordleData(Path.Combine(Folder, "sordle.db"));
    }

    /// <summary>A temp folder that is deleted with the database.</summary>
    public string Folder { get; }

    public ServiceCollection Services { get; } = new();

    public IServiceProvider Provider
    {
        get
        {
            if (_provider is null)
            {
                _provider = Services.BuildServiceProvider();
                using var db = _provider.GetRequiredService<IDbContextFactory<SordleDbContext>>().CreateDbContext();
                db.Database.EnsureCreated();
            }
            return _provider;
        }
    }

    public T Get<T>() where T : notnull => Provider.GetRequiredService<T>();

    public void Dispose()
    {
        _provider?.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
