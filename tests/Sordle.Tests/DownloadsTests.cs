using Microsoft.Extensions.DependencyInjection;
using Sordle.Api.Sources;
using Sordle.Core.Downloads;
using Sordle.Core.Settings;
using Sordle.Core.Sources;
using Sordle.Downloads;
using Sordle.Tests.Support;

namespace Sordle.Tests;

/// <summary>
/// The chapter downloader as the app composes it (page router over the MangaDex page source),
/// against the MangaDex stand-in.
/// </summary>
public sealed class DownloadsTests(StubServerFixture stub) : IClassFixture<StubServerFixture>
{
    private const string Courier = "aa000001-0000-4000-8000-000000000001";

    private static DownloadRequest Chapter(string chapterId, string number) =>
        new(Courier, "Starlight Courier", new ChapterRef(SourceKeys.MangaDex, chapterId), number);

    /// <summary>The MangaDex services, the page router and the downloader over a temp database
    /// whose downloads root is set to a folder of its own.</summary>
    private MangaDexHost Host(out string root)
    {
        var host = new MangaDexHost(stub.BaseUrl);
        host.Database.Services.AddSingleton<SourceRegistry>();
        host.Database.Services.AddSingleton<IChapterPageSource, SourcePageRouter>();
        host.Database.Services.AddSingleton<ChapterDownloader>();
        root = Path.Combine(host.Database.Folder, "downloads");
        host.Get<ISettingsStore>().SetAsync(ChapterDownloader.RootSettingKey, root).GetAwaiter().GetResult();
        return host;
    }

    /// <summary>Queues the requests and collects every report until each of them has finished.</summary>
    private static async Task<List<DownloadProgress>> Run(ChapterDownloader downloader,
        DownloadRequest[] requests, Action<DownloadProgress>? onReport = null)
    {
        var reports = new List<DownloadProgress>();
        var done = new TaskCompletionSource();
        downloader.Progress += (_, p) =>
        {
            onReport?.Invoke(p);
            lock (reports)
            {
                reports.Add(p);
                if (reports.Count(r => r.State is DownloadState.Completed or DownloadState.Failed or DownloadState.Cancelled)
                    == requests.Length) done.TrySetResult();
            }
        };
        downloader.Enqueue(requests);
        await done.Task.WaitAsync(TimeSpan.FromSeconds(60));
        return reports;
    }

    /// <summary>The states reported, each run of one state counted once.</summary>
    private static DownloadState[] States(IEnumerable<DownloadProgress> reports)
    {
        var states = reports.Select(r => r.State).ToList();
        return [.. states.Where((s, i) => i == 0 || s != states[i - 1])];
    }

    [Fact]
    public async Task QueuedChapterLandsAsNumberedPagesUnderTheRootAndIsRecorded()
    {
        using var host = Host(out var root);
        var request = Chapter("cd010001-0000-4000-8000-000000000001", "1");

        var reports = await Run(host.Get<ChapterDownloader>(), [request]);

        Assert.Equal([DownloadState.Queued, DownloadState.Downloading, DownloadState.Completed], States(reports));
        Assert.Equal((3, 3), (reports[^1].PagesDone, reports[^1].PageCount));
        var folder = Path.Combine(root, "Starlight Courier", "Chapter 0001");
        Assert.Equal(["001.png", "002.png", "003.png"], Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        Assert.All(Directory.GetFiles(folder), f => Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, File.ReadAllBytes(f)[..4]));
        var record = Assert.Single(await host.Get<IDownloadStore>().GetForMangaAsync(Courier));
        Assert.Equal((SourceKeys.MangaDex, request.Chapter.SourceChapterId, "1", folder, 3),
            (record.SourceKey, record.SourceChapterId, record.ChapterNumber, record.FolderPath, record.PageCount));
    }

    [Fact]
    public async Task ChapterWithoutPagesFailsAndLeavesNoFolder()
    {
        using var host = Host(out var root);

        // Chapter 4 is hosted elsewhere: MangaDex serves it no pages.
        var reports = await Run(host.Get<ChapterDownloader>(), [Chapter("cd010001-0000-4000-8000-000000000006", "4")]);

        Assert.Equal(DownloadState.Failed, reports[^1].State);
        Assert.NotNull(reports[^1].Error);
        Assert.False(Directory.Exists(Path.Combine(root, "Starlight Courier")));
        Assert.Empty(await host.Get<IDownloadStore>().GetForMangaAsync(Courier));

        // A request that times out is a failure too, not a cancel the user made.
        var timedOut = await Run(new ChapterDownloader(new TimingOutPages(), host.Get<IDownloadStore>(), host.Get<ISettingsStore>()),
            [Chapter("cd010001-0000-4000-8000-000000000001", "1")]);
        Assert.Equal(DownloadState.Failed, timedOut[^1].State);
    }

    /// <summary>A page source whose requests run out of time, as an HttpClient's timeout reports it.</summary>
    private sealed class TimingOutPages : IChapterPageSource
    {
        public Task<IReadOnlyList<SourcePage>> GetPagesAsync(ChapterRef chapter, CancellationToken cancellationToken = default) =>
            throw new TaskCanceledException("The request timed out.", new TimeoutException());

        public Task<byte[]> GetPageBytesAsync(SourcePage page, CancellationToken cancellationToken = default) =>
            throw new TaskCanceledException("The request timed out.", new TimeoutException());
    }

    [Fact]
    public async Task CancelledChaptersReportCancelledWhetherRunningOrQueued()
    {
        using var host = Host(out var root);
        var downloader = host.Get<ChapterDownloader>();
        DownloadRequest running = Chapter("cd010001-0000-4000-8000-000000000004", "2"),
            queued = Chapter("cd010001-0000-4000-8000-000000000005", "3");

        // The second is cancelled as soon as it is queued, the first once it knows its pages and
        // has made its folder.
        var reports = await Run(downloader, [running, queued], p =>
        {
            if (p.Request == queued && p.State == DownloadState.Queued || p.Request == running && p.PageCount > 0)
                downloader.Cancel(p.Request.MangaId, p.Request.Chapter.SourceKey, p.Request.Chapter.SourceChapterId);
        });

        Assert.Equal([DownloadState.Queued, DownloadState.Downloading, DownloadState.Cancelled],
            States(reports.Where(r => r.Request == running)));
        Assert.Equal([DownloadState.Queued, DownloadState.Cancelled], States(reports.Where(r => r.Request == queued)));
        Assert.False(Directory.Exists(Path.Combine(root, "Starlight Courier", "Chapter 0002")));
        Assert.Empty(await host.Get<IDownloadStore>().GetForMangaAsync(Courier));
    }
}
