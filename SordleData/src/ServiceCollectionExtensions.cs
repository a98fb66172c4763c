using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Sordle.Core.Caching;
using Sordle.Core.Downloads;
using Sordle.Core.Lists;
using Sordle.Core.Progress;
using Sordle.Core.Settings;
using Sordle.Core.Sources;

namespace Sordle.Data;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the Sqlite database and its stores. A context factory is registered rather than a
    /// shared scoped context, so each call works on its own context.
    /// </summary>
    public static IServiceCollection AddSordleData(this IServiceCollection services, string databasePath)
    {
        // The factory hands out a fresh context per call, which is what lets the stores below be
        // singletons without sharing one context across threads.
        services.AddDbContextFactory<SordleDbContext>(options => options.UseSqlite($"Data Source={databasePath}"));
        // Every store here takes only the context factory, so singleton lifetime holds no
        // per-request state.
        services.AddSingleton<IResponseCache, SqliteResponseCache>();
        services.AddSingleton<IChapterCacheStore, ChapterCacheStore>();
        services.AddSingleton<IListStore, ListStore>();
        services.AddSingleton<IProgressStore, ProgressStore>();
        services.AddSingleton<ISettingsStore, SettingsStore>();
        services.AddSingleton<IDownloadStore, DownloadStore>();
        services.AddSingleton<ISourceLinkStore, SourceLinkStore>();
        services.AddSingleton<ISourceChapterStore, SourceChapterStore>();
        return services;
    }
}
