using Microsoft.Extensions.DependencyInjection;
using Sordle.Api;
using Sordle.Api.MangaDex;
using Sordle.Core.Progress;
using Sordle.Data;

namespace Sordle.Tests.Support;

/// <summary>
/// The MangaDex services over a temp database, composed the way the app composes them
/// and pointed at the stand-in at <c>baseUrl</c> (token requests to
/// <c>{baseUrl}/auth/token</c>, image-load reports to <c>{baseUrl}/report</c>). Every request put on the wire is recorded in <see cref="Wire"/>.
/// </summary>
public sealed class MangaDexHost : IDisposable
{
    public MangaDexHost(string baseUrl, MangaDexCredentials? credentials = null)
    {
        Options = new MangaDexOptions { BaseUrl = baseUrl, AuthTokenUrl = baseUrl + "/auth/token", ReportUrl = baseUrl + "/report", Credentials = credentials };
        Database.Services.AddMangaDex(Options, Wire);
    }

    public MangaDexOptions Options { get; }

    public TestDatabase Database { get; } = new();

    public WireLog Wire { get; } = new();

    public T Get<T>() where T : notnull => Database.Get<T>();

    public void Dispose() => Database.Dispose();
}

public static class MangaDexServices
{
    /// <summary>Registers the MangaDex services as the app's start does; their HTTP requests
    /// leave through handlers recording into <paramref name="wire"/>.</summary>
    public static IServiceCollection AddMangaDex(this IServiceCollection services, MangaDexOptions options, WireLog wire)
    {
        services.AddSingleton(options);
        services.AddSingleton(_ => new MangaDexAuthProvider(new HttpClient(wire.Handler()), options));
        services.AddSingleton(sp => new MangaDexClient(
            new HttpClient(new RateLimitingHandler(options.UserAgent, options.MinRequestInterval) { InnerHandler = wire.Handler() }),
            options, sp.GetRequiredService<MangaDexAuthProvider>()));
        services.AddSingleton<MangaDexBrowser>();
        services.AddSingleton<ContentRatings>();
        services.AddSingleton<CachedMangaDexService>();
        services.AddSingleton<MangaDexPageSource>();
        // The sync service writes to the database store; everyone else writes through it.
        services.AddSingleton<ProgressStore>();
        services.AddSingleton(sp => ActivatorUtilities.CreateInstance<MangaDexSyncService>(sp, sp.GetRequiredService<ProgressStore>()));
        services.AddSingleton<IProgressStore>(sp =>
            new SyncingProgressStore(sp.GetRequiredService<ProgressStore>(), sp.GetRequiredService<MangaDexSyncService>()));
        return services;
    }
}

/// <summary>One request as it went on the wire, and the status it got.</summary>
public sealed record WireRequest(DateTimeOffset At, string Method, string Path, string? UserAgent, string? Authorization, string? Body)
{
    public int Status { get; set; }
}

/// <summary>The requests that reached the network, in order.</summary>
public sealed class WireLog
{
    private readonly List<WireRequest> _requests = [];

    public IReadOnlyList<WireRequest> Requests { get { lock (_requests) return [.. _requests]; } }

    public int Count => Requests.Count;

    /// <summary>A handler recording into this log, sending over a plain <see cref="HttpClientHandler"/>.</summary>
    public DelegatingHandler Handler() => new Recorder(this) { InnerHandler = new HttpClientHandler() };

    private sealed class Recorder(WireLog log) : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var entry = new WireRequest(
                DateTimeOffset.UtcNow,
                request.Method.Method,
                Uri.UnescapeDataString(request.RequestUri!.PathAndQuery),
                request.Headers.TryGetValues("User-Agent", out var agent) ? string.Join(' ', agent) : null,
                request.Headers.Authorization?.ToString(),
                request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken));
            lock (log._requests) log._requests.Add(entry);
            var response = await base.SendAsync(request, cancellationToken);
            entry.Status = (int)response.StatusCode;
            return response;
        }
    }
}
