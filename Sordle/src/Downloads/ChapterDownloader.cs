/*
 * Enqueue records each new request in the pending map and in an unbounded channel, and starts one
 * background worker on the first call. The worker reads requests in order, checks each chapter's
 * own token source and downloads it, fetching up to three pages in parallel with retries. Finished
 * chapters are recorded in the download store. The pending and cancel maps share the key built by
 * KeyOf, and the worker's finally block clears both entries. Progress is raised from worker and
 * thread-pool threads, never from the caller's thread.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Channels;
using Sordle.Core.Downloads;
using Sordle.Core.Models;
using Sordle.Core.Sources;
using Sordle.Core.Settings;

namespace Sordle.Downloads;

/// <summary>One chapter to save to disk.</summary>
public sealed record DownloadRequest(string MangaId, string MangaTitle, ChapterRef Chapter,
    string ChapterNumber)
{
    /// <summary>Key used for the pending and cancel lookups.</summary>
    public string Key => ChapterDownloader.KeyOf(MangaId, Chapter.SourceKey, Chapter.SourceChapterId);
}

/// <summary>Progress for one chapter. Pages over pages, so its bar is determinate.</summary>
public sealed record DownloadProgress(DownloadRequest Request, DownloadState State,
    int PagesDone, int PageCount, string? Error = null);

/// <summary>
/// Saves chapters to disk as numbered page files for offline reading.
/// One chapter at a time.
/// </summary>
public sealed class ChapterDownloader
{
    /// <summary>
    /// The root folder is read again for every chapter, so a change applies from the next chapter
    /// on; if the setting is missing, DownloadPaths.DefaultRoot is used.
    /// </summary>
    public const string RootSettingKey = "downloads.root";

    // A page gets three retries; its URLs are refreshed once, before the last one.
    private static readonly int[] RetryDelaysMs = [1000, 2000, 4000];

    private readonly IChapterPageSource _pages;
    private readonly IDownloadStore _store;
    private readonly ISettingsStore _settings;
    /// <summary>
    /// Nothing here completes the writer, so TryWrite always succeeds and the worker's read loop
    /// never ends.
    /// </summary>
    private readonly Channel<DownloadRequest> _queue = Channel.CreateUnbounded<DownloadRequest>();
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _cancels = new();

    // Queued or running, not yet finished.
    private readonly ConcurrentDictionary<string, DownloadRequest> _pending = new();
    /// <summary>
    /// A 0/1 flag. Interlocked.Exchange lets only the first Enqueue start the worker, even when
    /// calls race.
    /// </summary>
    private int _workerStarted;

    public ChapterDownloader(IChapterPageSource pages, IDownloadStore store, ISettingsStore settings)
    {
        _pages = pages;
        _store = store;
        _settings = settings;
    }

    public event EventHandler<DownloadProgress>? Progress;

    /// <summary>
    /// For example, ("m1", "md", "c9") gives "m1|md|c9".
    /// </summary>
    public static string KeyOf(string mangaId, string sourceKey, string sourceChapterId) =>
        $"{mangaId}|{sourceKey}|{sourceChapterId}";

    public bool IsPending(string mangaId, string sourceKey, string sourceChapterId) =>
        _pending.ContainsKey(KeyOf(mangaId, sourceKey, sourceChapterId));

    /// <summary>Queue chapters. Already-pending entries are skipped.</summary>
    public void Enqueue(IEnumerable<DownloadRequest> requests)
    {
        // Starting the worker before anything is written is harmless, because ReadAllAsync waits
        // for items.
        if (Interlocked.Exchange(ref _workerStarted, 1) == 0)
            _ = Task.Run(WorkerAsync);

        foreach (var request in requests)
        {
            // TryAdd fails for a key that is already queued or running, so a duplicate within the
            // same batch is dropped too.
            if (!_pending.TryAdd(request.Key, request)) continue;

            // The token source is stored before the request is written, so the worker always finds
            // it.
            _cancels[request.Key] = new CancellationTokenSource();
            Report(request, DownloadState.Queued, 0, 0);
            _queue.Writer.TryWrite(request);
        }
    }

    public void Cancel(string mangaId, string sourceKey, string sourceChapterId)
    {
        // This only signals. An unknown or finished key does nothing, and the worker does the
        // cleanup.
        if (_cancels.TryGetValue(KeyOf(mangaId, sourceKey, sourceChapterId), out var cts))
            cts.Cancel();
    }

    public void CancelAll()
    {
        foreach (var cts in _cancels.Values) cts.Cancel();
    }

    private async Task WorkerAsync()
    {
        await foreach (var request in _queue.Reader.ReadAllAsync())
        {
            _cancels.TryGetValue(request.Key, out var cts);

            try
            {
                // A chapter cancelled while it was still queued is reported Cancelled without any
                // network call.
                if (cts is null || cts.IsCancellationRequested)
                {
                    Report(request, DownloadState.Cancelled, 0, 0);
                    continue;
                }

                await DownloadAsync(request, cts.Token);
            }
            // Only the chapter's own token makes a cancel; a request that timed out is a failure.
            catch (OperationCanceledException) when (cts!.IsCancellationRequested)
            {
                Report(request, DownloadState.Cancelled, 0, 0);
            }
            catch (Exception ex)
            {
                Report(request, DownloadState.Failed, 0, 0, ex.Message);
            }
            finally
            {
                // Runs on every outcome, so the key can be queued again after a failure or cancel.
                // Only this run's token source goes: a request queued again meanwhile keeps its own.
                _pending.TryRemove(request.Key, out _);
                if (cts is not null) _cancels.TryRemove(KeyValuePair.Create(request.Key, cts));
                cts?.Dispose();
            }
        }
    }

    private async Task DownloadAsync(DownloadRequest request, CancellationToken cancellationToken)
    {
        Report(request, DownloadState.Downloading, 0, 0);

        var root = await _settings.GetAsync(RootSettingKey, cancellationToken)
            ?? DownloadPaths.DefaultRoot;
        var folder = DownloadPaths.ChapterFolder(
            root, request.MangaTitle, request.MangaId, request.ChapterNumber, request.Chapter.SourceChapterId);

        // The array is a copy, so the URL refresh can replace entries in place while pages are
        // being fetched.
        var pages = (await _pages.GetPagesAsync(request.Chapter, cancellationToken)).ToArray();
        if (pages.Length == 0)
            throw new InvalidOperationException("No pages found for this chapter.");

        Directory.CreateDirectory(folder);
        Report(request, DownloadState.Downloading, 0, pages.Length);

        int done = 0;
        bool refreshed = false;
        // These belong to this chapter only. The first page that reaches its last retry refreshes
        // every URL, and later pages find refreshed set and skip the call.
        var refreshGate = new SemaphoreSlim(1, 1);

        try
        {
            // Three pages at a time.
            var options = new ParallelOptions { MaxDegreeOfParallelism = 3, CancellationToken = cancellationToken };

            await Parallel.ForEachAsync(Enumerable.Range(0, pages.Length), options, async (index, token) =>
            {
                byte[] bytes = await FetchWithRetryAsync(pages, index,
                    async c =>
                    {
                        await refreshGate.WaitAsync(c);
                        try
                        {
                            if (refreshed) return;
                            refreshed = true;
                            var fresh = await _pages.GetPagesAsync(request.Chapter, c);
                            // If the new list has a different length, only the shared indexes
                            // change. With 20 old pages and 18 fresh ones, pages 0 to 17 get new
                            // URLs and pages 18 and 19 keep their old ones.
                            for (int i = 0; i < Math.Min(fresh.Count, pages.Length); i++)
                                pages[i] = fresh[i];
                        }
                        finally { refreshGate.Release(); }
                    },
                    token);

                // The extension comes from the URL that is current after any refresh, and index 0
                // becomes "001" plus that extension.
                var path = Path.Combine(folder, DownloadPaths.PageFileName(index, pages[index].Url));
                await File.WriteAllBytesAsync(path, bytes, token);

                // Pages finish concurrently, so the counter is atomic, and progress events can
                // arrive in a different order from their counts.
                Report(request, DownloadState.Downloading, Interlocked.Increment(ref done), pages.Length);
            });
        }
        catch
        {
            // A failed attempt leaves no half-written folder behind.
            TryDeleteFolder(folder);
            // Rethrowing lets the worker decide between Cancelled and Failed.
            throw;
        }

        // Once every page is on disk, a late cancel no longer stops the chapter from being
        // recorded.
        await _store.UpsertAsync(new DownloadedChapter
        {
            MangaId = request.MangaId,
            SourceKey = request.Chapter.SourceKey,
            SourceChapterId = request.Chapter.SourceChapterId,
            ChapterNumber = request.ChapterNumber,
            FolderPath = folder,
            PageCount = pages.Length,
            DownloadedAt = DateTimeOffset.UtcNow
        }, CancellationToken.None);

        Report(request, DownloadState.Completed, pages.Length, pages.Length);
    }

    /// <summary>
    /// Timeline: attempt 0 fails, wait 1 s; attempt 1 fails, wait 2 s; attempt 2 fails, wait 4 s
    /// and refresh the URLs; attempt 3 fails and its exception escapes. That makes four tries and 7
    /// s of waiting.
    /// </summary>
    private async Task<byte[]> FetchWithRetryAsync(SourcePage[] pages, int index,
        Func<CancellationToken, Task> refreshUrlsOnce, CancellationToken cancellationToken)
    {
        int attempt = 0;
        while (true)
        {
            try
            {
                return await _pages.GetPageBytesAsync(pages[index], cancellationToken);
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested
                && attempt < RetryDelaysMs.Length)
            {
                // A cancel during the wait throws here, so the page stops retrying at once.
                await Task.Delay(RetryDelaysMs[attempt], cancellationToken);

                // Before the final attempt the URL may have expired. Re-ask once, for every page.
                if (attempt == RetryDelaysMs.Length - 1)
                    await refreshUrlsOnce(cancellationToken);
            }
            attempt++;
        }
    }

    /// <summary>
    /// Handlers run on whichever thread reports, so a UI listener must marshal the call itself.
    /// </summary>
    private void Report(DownloadRequest request, DownloadState state, int done, int total, string? error = null) =>
        Progress?.Invoke(this, new DownloadProgress(request, state, done, total, error));

    private static void TryDeleteFolder(string folder)
    {
        // Errors during deletion are swallowed, so the rethrow in DownloadAsync still carries the
        // original failure.
        try { if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true); }
        catch { }
    }
}
