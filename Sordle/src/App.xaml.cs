using System.Net.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Sordle.Account;
using Sordle.Api;
using Sordle.Api.AniList;
using Sordle.Api.MangaDex;
using Sordle.Api.Sources;
using Sordle.Api.Sources.Toonily;
using Sordle.Core.Caching;
using Sordle.Core.Lists;
using Sordle.Core.Progress;
using Sordle.Core.Sources;
using Sordle.Data;
using Sordle.Diagnostics;
using Sordle.Downloads;
using Sordle.Library;
using Sordle.Services;
using Sordle.Updates;
using Sordle.Views;
using Sordle.Views.Pages;

namespace Sordle;

/// <summary>
/// The start: reads the configuration (user secrets, then <c>SORDLE_</c> environment variables),
/// builds the container, creates the database, restores the account, shows the main window and
/// offers an available update.
/// </summary>
public partial class App : Application
{
    private ServiceProvider? _services;

    /// <summary>
    /// Startup is async void, so its steps run in order on the UI thread and an exception after an
    /// await is raised there rather than returned to a caller.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Installed before any other step, so failures later in startup happen with it already in
        // place.
        CrashLog.Install(this);

        // Later sources win, so a SORDLE_ variable overrides a user secret with the same key. The
        // prefix is dropped and a double underscore becomes a colon, so SORDLE_MangaDex__UserAgent
        // sets MangaDex:UserAgent.
        var configuration = new ConfigurationBuilder()
            .AddUserSecrets<App>(optional: true)
            .AddEnvironmentVariables("SORDLE_")
            .Build();
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Sordle");
        // The folder must exist before the container is built around a database file inside it.
        Directory.CreateDirectory(folder);
        _services = BuildServices(configuration, Path.Combine(folder, "sordle.db"));

        // The schema must exist before the default lists are ensured, because that step goes
        // through the same database.
        await using (var db = await _services.GetRequiredService<IDbContextFactory<SordleDbContext>>().CreateDbContextAsync())
            await db.Database.EnsureCreatedAsync();
        await _services.GetRequiredService<IListStore>().EnsureDefaultListsAsync();
        _services.GetRequiredService<MangaDexAccountService>().Initialize();

        // The window is shown before the update check, so a slow feed does not hold it back and
        // the dialog has an owner.
        var window = new MainWindow(_services);
        WindowPlacement.Apply(window);
        window.Closing += (_, _) => WindowPlacement.Save(window);
        MainWindow = window;
        window.Show();

        // CheckAsync keeps its task, so later callers share this result instead of asking the feed
        // again.
        var updates = _services.GetRequiredService<UpdateService>();
        var check = await updates.CheckAsync();
        if (check.Outcome == UpdateCheckOutcome.Available && check.Update is { } update && !updates.Dismissed)
            new UpdateDialog(updates, update) { Owner = window }.ShowDialog();
    }

    /// <summary>
    /// Disposing the provider also disposes the disposable singletons it created.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        _services?.Dispose();
        base.OnExit(e);
    }

    /// <summary>Every service and page of the app, as singletons.</summary>
    private static ServiceProvider BuildServices(IConfiguration configuration, string databasePath)
    {
        var services = new ServiceCollection();
        services.AddSordleData(databasePath);

        // Bound once at startup. The auth provider and the client share this one instance.
        var options = new MangaDexOptions();
        configuration.GetSection("MangaDex").Bind(options);
        services.AddSingleton(options);
        // The auth provider has its own client. Only the API client's requests go through the rate
        // limiter.
        services.AddSingleton(_ => new MangaDexAuthProvider(new HttpClient(), options));
        services.AddSingleton(sp => new MangaDexClient(
            new HttpClient(new RateLimitingHandler(options.UserAgent, options.MinRequestInterval) { InnerHandler = new HttpClientHandler() }),
            options, sp.GetRequiredService<MangaDexAuthProvider>()));
        services.AddSingleton<MangaDexBrowser>();
        services.AddSingleton<ContentRatings>();
        services.AddSingleton<CachedMangaDexService>();
        services.AddSingleton<MangaDexPageSource>();
        // A missing or empty setting leaves BaseAddress unset instead of failing in the Uri
        // constructor.
        services.AddSingleton(_ => new AniListClient(new HttpClient
        {
            BaseAddress = configuration["AniList:BaseUrl"] is { Length: > 0 } aniList ? new Uri(aniList) : null,
        }));
        services.AddSingleton<CachedAniListService>();

        // The sync service writes to the database store; everyone else gets the store that also
        // queues the change for MangaDex.
        services.AddSingleton<ProgressStore>();
        services.AddSingleton(sp => new MangaDexSyncService(
            sp.GetRequiredService<MangaDexClient>(), sp.GetRequiredService<MangaDexAuthProvider>(),
            sp.GetRequiredService<IListStore>(), sp.GetRequiredService<ProgressStore>(),
            sp.GetRequiredService<IChapterCacheStore>(), sp.GetRequiredService<CachedMangaDexService>()));
        services.AddSingleton<IProgressStore>(sp => new SyncingProgressStore(
            sp.GetRequiredService<ProgressStore>(), sp.GetRequiredService<MangaDexSyncService>()));

        // Other sites fill the chapters MangaDex lacks; the router hands every chapter's pages to
        // the source it came from.
        services.AddSingleton<IMangaSource>(_ => new ToonilySource(configuration["Sources:Toonily:BaseUrl"]));
        services.AddSingleton<SourceRegistry>();
        services.AddSingleton<ChapterGapFiller>();
        services.AddSingleton<IChapterPageSource, SourcePageRouter>();

        services.AddSingleton<ChapterDownloader>();
        services.AddSingleton<LibraryBackup>();
        services.AddSingleton(_ => new UpdateService(configuration["Updates:FeedUrl"]));
        services.AddSingleton<MangaDexCredentialStore>();
        services.AddSingleton<MangaDexAccountService>();
        services.AddSingleton<NewChapterTracker>();

        // As singletons, the pages keep their state between navigations.
        services.AddSingleton<MangaPage>();
        services.AddSingleton<AnimePage>();
        services.AddSingleton<MangaDetailsPage>();
        services.AddSingleton<AnimeDetailsPage>();
        services.AddSingleton<MangaReaderPage>();
        services.AddSingleton<AdvancedSearchPage>();
        services.AddSingleton<AnimeAdvancedSearchPage>();
        services.AddSingleton<SettingsPage>();
        services.AddSingleton<AccountPage>();

        return services.BuildServiceProvider();
    }
}
