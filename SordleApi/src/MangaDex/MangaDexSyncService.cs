using System.Collections.Concurrent;
using System.Net;
using System.Threading.Channels;
using Sordle.Api.MangaDex.Models;
using Sordle.Core.Caching;
using Sordle.Core.Lists;
using Sordle.Core.Models;
using Sordle.Core.Progress;

namespace Sordle.Api.MangaDex;

/// <summary>
/// Two-way sync between Sordle and a MangaDex account.
///
/// MangaDex offers no push or change notification at all; Sordle discovers remote changes
/// only when told to pull. Writes go out individually and debounced, and remote changes
/// are picked up on demand through <see cref="PullReadMarkersAsync"/>; local changes go out
/// through <see cref="EnqueuePush"/>.
/// </summary>
public sealed class MangaDexSyncService
{
    /// <summary>
    /// Each new chapter within three seconds of the last restarts the timer, so a run of quick
    /// reads becomes one push of the highest chapter.
    /// </summary>
    private static readonly TimeSpan PushDebounce = TimeSpan.FromSeconds(3);

    /// <summary>Delays between successive failed attempts at pushing the same title.</summary>
    private static readonly int[] RetryDelaysSeconds = [10, 30, 120];

    private readonly MangaDexClient _client;
    private readonly MangaDexAuthProvider _auth;
    private readonly IListStore _lists;
    private readonly IProgressStore _progress;
    private readonly IChapterCacheStore _chapterCache;
    private readonly CachedMangaDexService _mangaDex;

    /// <summary>
    /// Set to 1 by the first EnqueuePush through Interlocked.Exchange, so only one worker ever
    /// reads the push queue.
    /// </summary>
    private int _workerStarted;
    private readonly Channel<string> _pushQueue = Channel.CreateUnbounded<string>();

    /// <summary>The chapter to push up to, keyed by manga id.</summary>
    private readonly ConcurrentDictionary<string, double> _pendingPush = [];

    /// <summary>Debounce token per manga id: a new chapter cancels the previous timer.</summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _debounces = [];

    /// <summary>Furthest chapter known on the remote account, keyed by manga id.</summary>
    private readonly ConcurrentDictionary<string, double> _remoteMax = [];

    public MangaDexSyncService(
        MangaDexClient client,
        MangaDexAuthProvider auth,
        IListStore lists,
        IProgressStore progress,
        IChapterCacheStore chapterCache,
        CachedMangaDexService mangaDex)
    {
        _client = client;
        _auth = auth;
        _lists = lists;
        _progress = progress;
        _chapterCache = chapterCache;
        _mangaDex = mangaDex;
    }

    public bool IsEnabled => _auth.IsConfigured;

    /// <summary>Why the last push failed; cleared on success. Null when nothing's wrong.</summary>
    public string LastError { get; private set; }

    /// <summary>
    /// Imports the account's follows into the matching standard Reading/Planned/Completed/
    /// Dropped lists. One MangaDex request returns 100 titles at a time, so a 350-title
    /// library is a handful of calls. Titles whose list can't be found are counted as
    /// unmapped and skipped.
    /// </summary>
    public async Task<ImportResult> ImportFollowsAsync(IProgress<ImportProgress> progress, CancellationToken cancellationToken = default)
    {
        EnsureEnabled();

        var statuses = await _client.GetMangaStatusesAsync(cancellationToken);
        var lists = (await _lists.GetListsAsync(cancellationToken))
            .Where(l => l.Kind == MediaKind.Manga && l.IsDefault)
            .ToDictionary(l => l.Name);

        // Titles already on one of those lists are skipped rather than added twice.
        var existing = lists.Values
            .SelectMany(l => l.Entries).Where(e => e.Source == MediaSource.MangaDex)
            .Select(e => e.SourceId).ToHashSet();

        var added = 0;
        var skipped = 0;
        var unmapped = 0;
        var seen = 0;
        var offset = 0;
        int total;

        do
        {
            // Pages of 100 from the current offset; the loop stops on an empty page even if Total
            // promised more, so a shrinking follow list cannot spin forever.
            var page = await _client.GetFollowedMangaPageAsync(100, offset, cancellationToken);
            total = page.Total;

            foreach (var manga in page.Data)
            {
                seen++;

                if (existing.Contains(manga.Id))
                {
                    skipped++;
                }
                else
                {
                    var listName = ListFor(statuses.GetValueOrDefault(manga.Id));
                    if (!lists.TryGetValue(listName, out var list))
                    {
                        unmapped++;
                    }
                    else if (await _lists.AddEntryAsync(
                            list.Id, MediaSource.MangaDex, manga.Id,
                            manga.Attributes?.DisplayTitle ?? "(untitled)", manga.CoverFileName,
                            cancellationToken))
                    {
                        added++;
                        // Recorded so a title appearing on two pages is counted as skipped the
                        // second time rather than added again.
                        existing.Add(manga.Id);
                    }
                    else
                    {
                        skipped++;
                    }
                }

                progress?.Report(new ImportProgress(seen, total, added, skipped));
            }

            if (page.Data.Count == 0)
                break;
            offset += page.Data.Count;
        }
        // MangaDex caps offset + limit at 10,000 no matter what the total says.
        while (offset < total && offset < 10000);

        return new ImportResult(added, skipped, unmapped);
    }

    private static string ListFor(string status) => status switch
    {
        "completed" => "Completed",
        "dropped" => "Dropped",
        "plan_to_read" => "Planned",
        // reading, on_hold and anything invented later all mean "in progress".
        _ => "Reading",
    };

    /// <summary>
    /// Pulls every tracked series' read markers and advances local progress to match.
    /// Never goes backwards. Fetches the chapter list only when the cache doesn't already
    /// have it and the caller allows it.
    /// </summary>
    public async Task<PullResult> PullReadMarkersAsync(
        bool fetchMissingChapters,
        IProgress<int> progress = null,
        CancellationToken cancellationToken = default)
    {
        EnsureEnabled();

        var entries = (await _lists.GetListsAsync(cancellationToken))
            .Where(l => l.Kind == MediaKind.Manga)
            .SelectMany(l => l.Entries)
            .Where(e => e.Source == MediaSource.MangaDex)
            .GroupBy(e => e.SourceId)
            .ToDictionary(g => g.Key, g => g.First().Title);

        if (entries.Count == 0)
            return new PullResult(0, 0);

        // Only titles with at least one local entry are asked about; markers for titles not in any
        // list are never fetched.
        var markers = await _client.GetReadMarkersAsync(entries.Keys, cancellationToken);
        var checkedCount = 0;
        var advanced = 0;

        foreach (var (mangaId, chapterIds) in markers)
        {
            // Checked once per title, so a cancelled pull stops between titles.
            cancellationToken.ThrowIfCancellationRequested();

            checkedCount++;
            progress?.Report(checkedCount);

            if (chapterIds.Count == 0)
                continue;

            // Safe to index: markers are keyed by the ids passed in, all of which came from
            // entries.
            var chapters = await CachedChaptersAsync(mangaId, entries[mangaId], fetchMissingChapters, cancellationToken);
            var idSet = chapterIds.ToHashSet();

            // The furthest chapter the account has read, not the highest count: read markers
            // are per-chapter, gaps included, so "chapter 40" might never have been read while
            // "chapter 41" was. A "45" vs "45.5"/"47" style title is why this is double.
            double? remoteMax = null;
            foreach (var chapter in chapters)
            {
                // Chapters with numbers that don't parse (e.g. empty or "Oneshot") are ignored, so
                // a title read only through such chapters yields no max and is skipped.
                if (idSet.Contains(chapter.SourceChapterId) && TryParse(chapter.Number, out var value))
                    remoteMax = remoteMax is { } soFar ? Math.Max(soFar, value) : value;
            }

            if (remoteMax is not { } max)
                continue;

            // Recorded even when local progress is already further along, so the push path
            // can tell "you've read chapters MangaDex doesn't know about" from "already synced".
            _remoteMax[mangaId] = max;

            var current = (await _progress.GetAsync(MediaSource.MangaDex, mangaId, cancellationToken))?.ChaptersRead;
            // Progress only ever moves forward: local 12 with remote max 10 is left at 12.
            if (current is { } c && c >= max)
                continue;

            // When the store is SyncingProgressStore this also queues a push of max, which
            // PushAsync then finds already read and returns early on.
            await _progress.SetChaptersReadAsync(MediaSource.MangaDex, mangaId, max, cancellationToken);
            advanced++;
        }

        return new PullResult(checkedCount, advanced);
    }

    /// <summary>
    /// Pulls remote read markers, then pushes anything the account is missing.
    /// </summary>
    public async Task<PullResult> SyncAllAsync(
        IProgress<int> progress = null,
        CancellationToken cancellationToken = default)
    {
        var result = await PullReadMarkersAsync(fetchMissingChapters: true, progress, cancellationToken);

        // Queue a push for every title that is further along locally than the account is.
        var tracked = (await _lists.GetListsAsync(cancellationToken))
            .Where(l => l.Kind == MediaKind.Manga)
            .SelectMany(l => l.Entries)
            .Where(e => e.Source == MediaSource.MangaDex)
            .Select(e => e.SourceId)
            .Distinct()
            .ToList();

        var localProgress = await _progress.GetManyAsync(MediaSource.MangaDex, tracked, cancellationToken);
        foreach (var (mangaId, record) in localProgress)
        {
            if (record.ChaptersRead is not { } local)
                continue;

            // -1 stands for "remote unknown", so any local progress of 0 or more for a title the
            // pull never saw gets pushed.
            if (local <= _remoteMax.GetValueOrDefault(mangaId, -1))
                continue;

            EnqueuePush(mangaId, local);
        }

        return result;
    }

    /// <summary>
    /// Queues a push of everything up to <paramref name="upToChapter"/>. Debounced per
    /// title: reading ten chapters in a row is one push, not ten.
    /// </summary>
    public void EnqueuePush(string mangaId, double upToChapter)
    {
        if (!IsEnabled)
            return;

        _pendingPush[mangaId] = upToChapter;

        var cts = new CancellationTokenSource();
        // The replaced timer is cancelled inside the update so at most one pending timer per title
        // can reach the queue.
        _debounces.AddOrUpdate(mangaId, cts, (_, old) =>
        {
            old.Cancel();
            return cts;
        });

        // Fire-and-forget: the debounce task swallows its own cancellation, so nothing awaits it.
        _ = DebounceAsync(mangaId, cts);

        if (Interlocked.Exchange(ref _workerStarted, 1) == 0)
            _ = Task.Run(WorkerAsync);
    }

    /// <summary>Drops everything queued, e.g. after the account is disconnected.</summary>
    public void CancelPending()
    {
        _pendingPush.Clear();
        foreach (var cts in _debounces.Values)
            cts.Cancel();
        _debounces.Clear();
    }

    private async Task DebounceAsync(string mangaId, CancellationTokenSource cts)
    {
        try
        {
            await Task.Delay(PushDebounce, cts.Token);
            // Removed before queueing so a chapter arriving after this point starts a fresh timer
            // instead of cancelling a finished one.
            _debounces.TryRemove(mangaId, out _);
            _pushQueue.Writer.TryWrite(mangaId);
        }
        catch (OperationCanceledException)
        {
            // A newer chapter reset the timer; that timer queues the push instead.
        }
    }

    private async Task WorkerAsync()
    {
        await foreach (var mangaId in _pushQueue.Reader.ReadAllAsync())
        {
            // A title can be queued twice if two timers fire; the second finds nothing pending and
            // is skipped. Disconnecting between queueing and here drops the push.
            if (!_pendingPush.TryRemove(mangaId, out var upTo) || !IsEnabled)
                continue;

            var attempt = 0;
            while (true)
            {
                try
                {
                    await PushAsync(mangaId, upTo, CancellationToken.None);
                    LastError = null;
                    break;
                }
                catch (MangaDexApiException ex) when (ex.IsRateLimit)
                {
                    // Waits until the server's retry time, with 5 seconds as the floor, so a past
                    // or near RetryAt doesn't hammer the API. Rate limits never count against the
                    // retry budget.
                    var delay = ex.RetryAt is { } at ? at - DateTimeOffset.UtcNow : TimeSpan.FromSeconds(60);
                    await Task.Delay(delay < TimeSpan.FromSeconds(5) ? TimeSpan.FromSeconds(5) : delay);
                    continue;
                }
                catch (MangaDexApiException ex) when (ex.Status == HttpStatusCode.Unauthorized)
                {
                    // The token can't be fixed by retrying; surface it rather than loop.
                    LastError = "MangaDex rejected the account; reconnect it in Settings.";
                    // Every other pending title would fail the same way, so they are dropped too.
                    _pendingPush.Clear();
                    break;
                }
                catch (Exception ex)
                {
                    // Attempts run 0 to 3: three delayed retries of 10, 30 and 120 seconds, then
                    // the fourth failure is final.
                    if (attempt >= RetryDelaysSeconds.Length)
                    {
                        // Out of retries. LastError surfaces the failure, and the worker
                        // moves on to the next queued title.
                        LastError = ex.Message;
                        break;
                    }

                    await Task.Delay(TimeSpan.FromSeconds(RetryDelaysSeconds[attempt]));
                }

                // Only reached after a general failure; the success and unauthorised paths break
                // first, and a rate-limit wait goes round again.
                attempt++;
            }
        }
    }

    private async Task PushAsync(string mangaId, double upTo, CancellationToken cancellationToken)
    {
        // Pushing always allows a fetch: without the chapter list there are no ids to mark.
        var chapters = await CachedChaptersAsync(mangaId, title: null, fetchIfMissing: true, cancellationToken);

        // Skip what the account already has: re-sending read IDs spends a request for nothing.
        var candidates = chapters
            .Where(c => !string.IsNullOrEmpty(c.SourceChapterId) && TryParse(c.Number, out var n) && n <= upTo)
            .Select(c => c.SourceChapterId)
            .Distinct()
            .ToList();

        if (candidates.Count == 0)
            return;

        var remote = (await _client.GetReadMarkersAsync(mangaId, cancellationToken)).ToHashSet();
        var unread = candidates.Where(id => !remote.Contains(id)).ToList();
        if (unread.Count == 0)
            return;

        await _client.MarkChaptersReadAsync(mangaId, unread, [], cancellationToken);

        // Mirrors what the pull records, so the next SyncAllAsync won't queue this title again.
        _remoteMax[mangaId] = Math.Max(_remoteMax.GetValueOrDefault(mangaId, -1), upTo);
    }

    /// <summary>
    /// Reads the chapter cache rather than MangaDex when it has this series, and falls back
    /// to a network fetch only when it does not and the caller allows one.
    /// </summary>
    private async Task<IReadOnlyList<CachedChapter>> CachedChaptersAsync(
        string mangaId, string title, bool fetchIfMissing, CancellationToken cancellationToken)
    {
        var existing = await _chapterCache.FindSeriesAsync(MediaSource.MangaDex, mangaId, cancellationToken);
        if (existing is not null)
        {
            var local = await _chapterCache.GetChaptersAsync(existing.Id, cancellationToken);
            // An empty cached list is returned only when fetching isn't allowed; otherwise it is
            // treated as missing.
            if (local.Count > 0 || !fetchIfMissing)
                return local;
        }

        if (!fetchIfMissing)
            return [];

        // The display title falls back through the caller's title, the cached series title, then
        // the raw id.
        return await _mangaDex.GetChaptersAsync(mangaId, title ?? existing?.Title ?? mangaId, forceRefresh: false, cancellationToken);
    }

    private void EnsureEnabled()
    {
        if (!IsEnabled)
            throw new InvalidOperationException("Connect a MangaDex account first.");
    }

    private static bool TryParse(string value, out double number)
        => double.TryParse(value, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out number);
}

/// <summary>
/// Wraps the progress store so writing progress also queues a remote sync. Resolved in
/// place of the database-backed store wherever a page takes <see cref="IProgressStore"/>,
/// which means a page's own increment button can't be forgotten.
///
/// Anime progress always passes straight through, unsynced.
/// </summary>
public sealed class SyncingProgressStore : IProgressStore
{
    private readonly IProgressStore _inner;
    private readonly MangaDexSyncService _sync;

    public SyncingProgressStore(IProgressStore inner, MangaDexSyncService sync)
    {
        _inner = inner;
        _sync = sync;
    }

    public Task<TitleProgress> GetAsync(MediaSource source, string sourceId, CancellationToken cancellationToken = default)
        => _inner.GetAsync(source, sourceId, cancellationToken);

    public Task<IReadOnlyDictionary<string, TitleProgress>> GetManyAsync(
        MediaSource source, IEnumerable<string> sourceIds, CancellationToken cancellationToken = default)
        => _inner.GetManyAsync(source, sourceIds, cancellationToken);

    public async Task SetChaptersReadAsync(
        MediaSource source, string sourceId, double? chaptersRead, CancellationToken cancellationToken = default)
    {
        // Stored locally first: a push is only queued once the write succeeded, and a null value
        // clears progress without pushing.
        await _inner.SetChaptersReadAsync(source, sourceId, chaptersRead, cancellationToken);

        if (source == MediaSource.MangaDex && chaptersRead is { } n)
            _sync.EnqueuePush(sourceId, n);
    }

    public Task SetTotalChaptersAsync(MediaSource source, string sourceId, int? totalChapters, CancellationToken cancellationToken = default)
        => _inner.SetTotalChaptersAsync(source, sourceId, totalChapters, cancellationToken);

    public Task SetReaderModeAsync(MediaSource source, string sourceId, ReaderMode? mode, CancellationToken cancellationToken = default)
        => _inner.SetReaderModeAsync(source, sourceId, mode, cancellationToken);
}
