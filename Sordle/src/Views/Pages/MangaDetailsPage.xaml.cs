/*
 * Shows one manga's details page: metadata chips, cover and backdrop, a chapter list with read,
 * download and selection state, per-source status chips, and the add-to-list and favourite
 * actions. SetManga stores the manga in _manga and starts the detail refresh, cover load and
 * chapter load without awaiting them. Each of them re-checks ReferenceEquals(_manga, manga) after
 * every await, so a result that arrives after the page has switched to another manga is thrown
 * away. LoadChaptersAsync builds _chapterRows from MangaDex and pads numbering gaps, then starts
 * FillGapsAsync, which merges chapters from other sources into the same rows and rebuilds the
 * source chips. Downloader progress events reach the rows through the dispatcher, and
 * OpenLinkDialog saves a source link and then reloads the chapters, which runs the gap fill again.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Sordle.Api.MangaDex;
using Sordle.Api.MangaDex.Models;
using Sordle.Api.Sources;
using Sordle.Core.Downloads;
using Sordle.Core.Lists;
using Sordle.Core.Models;
using Sordle.Core.Progress;
using Sordle.Core.Sources;
using Sordle.Downloads;
using Sordle.Media;

namespace Sordle.Views.Pages;

public partial class MangaDetailsPage : Page
{
    private readonly IListStore _listStore;
    private readonly CachedMangaDexService _mangaDex;
    private readonly IProgressStore _progressStore;
    private readonly MangaReaderPage _readerPage;
    private readonly IDownloadStore _downloadStore;
    private readonly ChapterDownloader _downloader;
    private readonly ChapterGapFiller _gapFiller;
    private readonly SourceRegistry _registry;
    private readonly ISourceLinkStore _linkStore;

    /// <summary>
    /// The manga on screen. Every async continuation compares its own captured manga with this
    /// field by reference before it touches the UI.
    /// </summary>
    private Manga? _manga;
    /// <summary>
    /// The page type Back_Click navigates to. SetManga resets it on every call and falls back to
    /// MangaPage.
    /// </summary>
    private Type _backTarget = typeof(MangaPage);
    /// <summary>
    /// True while the selection bar is shown. It turns a chapter click into a select toggle instead
    /// of reading or marking.
    /// </summary>
    private bool _selecting;
    /// <summary>
    /// Sorted by chapter number, with rows that have no number at the end. It is replaced by a new
    /// list after each sort or merge, so ChapterList.ItemsSource has to be assigned again to show
    /// the change.
    /// </summary>
    private List<ChapterRow> _chapterRows = [];
    /// <summary>The raw MangaDex chapter list (the spine for gap filling) and the per-source
    /// status lines from the last load, for retrying and relinking the sources.</summary>
    private IReadOnlyList<CachedChapter> _mangaDexChapters = [];
    private IReadOnlyList<SourceStatus> _sourceStatuses = [];
    /// <summary>
    /// The list options shown in the add-to-list popup, kept so CommitAdd_Click can read back which
    /// ones were ticked.
    /// </summary>
    private List<ListChoice> _choices = [];

    public MangaDetailsPage(IListStore listStore, CachedMangaDexService mangaDex,
        IProgressStore progressStore, MangaReaderPage readerPage, IDownloadStore downloadStore,
        ChapterDownloader downloader, ChapterGapFiller gapFiller, SourceRegistry registry,
        ISourceLinkStore linkStore)
    {
        _listStore = listStore;
        _mangaDex = mangaDex;
        _progressStore = progressStore;
        _readerPage = readerPage;
        _downloadStore = downloadStore;
        _downloader = downloader;
        _gapFiller = gapFiller;
        _registry = registry;
        _linkStore = linkStore;

        // The named controls used below only exist once InitializeComponent has run.
        InitializeComponent();

        // Loaded fires each time the page is shown again, so read marks changed while it was away
        // get re-applied.
        Loaded += OnLoaded;
        // The handler dispatches to the UI thread itself, because the event is not assumed to
        // arrive on it.
        _downloader.Progress += OnDownloadProgress;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        var manga = _manga;
        // Before the first chapter load has finished there are no rows to mark, and
        // LoadChaptersAsync applies read state itself.
        if (manga is null || _chapterRows.Count == 0)
        {
            return;
        }
        var progress = await _progressStore.GetAsync(MediaSource.MangaDex, manga.Id);
        // The manga may have changed while progress was loading, and then these read marks would
        // belong to the wrong rows.
        if (ReferenceEquals(_manga, manga))
        {
            ApplyReadState(progress?.ChaptersRead);
        }
    }

    /// <summary>Show a manga directly (from search results).</summary>
    public void SetManga(Manga manga, Type? origin = null)
    {
        // This is assigned before the loads start because each of them compares against it to
        // detect a later switch.
        _manga = manga;
        _backTarget = origin ?? typeof(MangaPage);
        Populate(manga);
        // The three loads are not awaited. They run side by side and each one guards its own UI
        // writes.
        LoadCoverAsync(manga);
        LoadChaptersAsync(manga);
        RefreshDetailsAsync(manga);
    }

    private void Populate(Manga manga)
    {
        ApplyDetails(manga);

        Confirmation.Visibility = Visibility.Collapsed;
        ListPopup.IsOpen = false;
    }

    private void ApplyDetails(Manga manga)
    {
        // Attributes may be null, so every read below goes through a?. and has a fallback.
        var a = manga.Attributes;

        TitleText.Text = a?.DisplayTitle ?? "(untitled)";
        DescriptionText.Text = string.IsNullOrWhiteSpace(a?.DisplayDescription)
            ? "No description available."
            : a.DisplayDescription;

        // ApplyDetails runs twice, once with the search result and once with the full record, so
        // the panels are cleared first to avoid duplicate chips.
        MetaChips.Children.Clear();
        // Status and content rating are shown with only their first letter upper-cased, e.g.
        // "ongoing" becomes "Ongoing".
        if (!string.IsNullOrWhiteSpace(a?.Status)) AddChip(MetaChips, Capitalize(a.Status));
        if (a?.Year is { } year) AddChip(MetaChips, year.ToString());
        if (!string.IsNullOrWhiteSpace(a?.ContentRating)) AddChip(MetaChips, Capitalize(a.ContentRating));

        TagChips.Children.Clear();
        foreach (var tag in a?.Tags ?? [])
        {
            var name = tag.Attributes?.DisplayName;
            if (!string.IsNullOrWhiteSpace(name)) AddChip(TagChips, name, accent: true);
        }
    }

    private async Task RefreshDetailsAsync(Manga manga)
    {
        // Quick search only asks MangaDex for basic metadata
        try
        {
            var full = await _mangaDex.GetMangaAsync(manga.Id);
            // A reply with no attributes would blank the page, so it is skipped, and so is a reply
            // for a manga that is no longer shown.
            if (full?.Attributes is null || !ReferenceEquals(_manga, manga)) return;
            ApplyDetails(full);
        }
        catch
        {
            // The basic render already showed up — full details are nice-to-have.
        }
    }

    private async Task LoadCoverAsync(Manga manga)
    {
        if (manga.CoverLargeUrl is not { } url)
        {
            return;
        }

        // The same URL is fetched at two sizes: 512 for the cover and 64 for the hero backdrop
        // brush. The awaits run one after the other.
        var cover = await ImageCache.GetAsync(url, 512);
        var backdrop = await ImageCache.GetAsync(url, 64);
        // Only a loaded cover triggers the update. The backdrop is assigned as it came back, even
        // if that is null.
        if (cover is not null && ReferenceEquals(_manga, manga))
        {
            CoverImage.Source = cover;
            HeroBackdropBrush.ImageSource = backdrop;
        }
    }

    private async void RefreshChapters_Click(object sender, RoutedEventArgs e)
    {
        if (_manga is not null)
        {
            // forceRefresh is passed through to GetChaptersAsync and to the gap fill that follows.
            await LoadChaptersAsync(_manga, forceRefresh: true);
        }
    }

    private async Task LoadChaptersAsync(Manga manga, bool forceRefresh = false)
    {
        // The old rows are detached first so a slow load never shows the previous manga's chapters
        // under this header.
        ChapterList.ItemsSource = null;
        ChaptersStatus.Text = forceRefresh ? "Refreshing chapters…" : "Loading chapters…";
        ChaptersStatus.Visibility = Visibility.Visible;
        // This button is disabled while a load runs and enabled again in the finally block below.
        RefreshChaptersButton.IsEnabled = false;

        try
        {
            // Progress is read before the chapter list so read marks can be applied the moment the
            // rows exist.
            var progress = await _progressStore.GetAsync(MediaSource.MangaDex, manga.Id);
            var chapters = await _mangaDex.GetChaptersAsync(
                manga.Id, manga.Attributes?.DisplayTitle ?? "(untitled)", forceRefresh);
            if (!ReferenceEquals(_manga, manga))
            {
                return;
            }

            // This is kept as the base for RetrySources and for the gap fill started below.
            _mangaDexChapters = chapters;
            var rows = chapters.Select(c => new ChapterRow(c)).ToList();

            // MangaDex often doesn't list every chapter, so pad the gaps from the
            // reported chapter count and mark them unavailable — rendered greyed-out and
            // inert, so the list shows an unbroken run while an actually-missing chapter
            // still reads as the gap that it is.
            if (ParseChapterNumber(manga.Attributes?.LastChapter) is { } total
                && total is > 0 and <= 5000)
            {
                // Worked example: LastChapter "6" and MangaDex rows 1, 2, 2.5 and 5 give
                // placeholders 3, 4 and 6. Row 2.5 does not cover 2 or 3, because the check is for
                // the exact whole number. The cap of 5000 limits how many placeholders can be
                // made.
                var present = rows.Where(r => r.Number is not null).Select(r => r.Number!.Value)
                                  .ToHashSet();
                for (var n = 1; n <= total; n++)
                {
                    if (!present.Contains(n))
                    {
                        rows.Add(new ChapterRow(new CachedChapter { Number = n.ToString(), IsAvailable = false }));
                    }
                }
            }

            // Rows with no number, such as oneshots, sort last through double.MaxValue. OrderBy is
            // stable, so rows sharing a number keep the order MangaDex gave them.
            _chapterRows = rows.OrderBy(r => r.Number ?? double.MaxValue).ToList();
            ApplyReadState(progress?.ChaptersRead);
            await ApplyDownloadStateAsync(manga);
            // ApplyDownloadStateAsync awaits the store, so the manga may have changed in the
            // meantime.
            if (!ReferenceEquals(_manga, manga))
            {
                return;
            }

            // The rows are new objects, so any earlier selection mode no longer matches them and
            // is closed.
            ExitSelectionMode();
            DownloadButton.IsEnabled = _chapterRows.Any(r => r.CanDownload);
            ChapterList.ItemsSource = _chapterRows;
            // The text is always set, but it only becomes visible when there are no rows.
            ChaptersStatus.Text = "No chapters found.";
            ChaptersStatus.Visibility = _chapterRows.Count == 0
                ? Visibility.Visible
                : Visibility.Collapsed;

            // The gap fill is started without awaiting, so the MangaDex list appears at once and
            // source chapters are merged in later.
            FillGapsAsync(manga, chapters, forceRefresh);
        }
        catch (Exception)
        {
            ChaptersStatus.Text = "Couldn't load chapters.";
            ChaptersStatus.Visibility = Visibility.Visible;
        }
        finally
        {
            // If another manga has been loaded since, its own load owns the button state.
            if (ReferenceEquals(_manga, manga))
            {
                RefreshChaptersButton.IsEnabled = true;
            }
        }
    }

    private void ApplyReadState(double? chaptersRead)
    {
        // A row counts as read when it has a number and that number is at most chaptersRead.
        // Example: read 12 marks 1 to 12 and leaves 12.5 and numberless rows unread. No progress
        // leaves every row unread.
        foreach (var row in _chapterRows)
        {
            row.IsRead = row.Number is { } number && chaptersRead is { } read && number <= read;
        }
    }

    private async void Chapter_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ChapterRow row || _manga is null)
        {
            return;
        }

        // Rows that are not selectable ignore the click in this mode, and nothing else happens.
        if (_selecting)
        {
            // In selection mode a click just (de)selects the row for download.
            if (row.IsSelectable)
            {
                row.IsSelected = !row.IsSelected;
                UpdateSelectionCount();
            }
            return;
        }

        // The checks run in this order: a MangaDex row with an external URL, then a downloadable
        // row opened in the reader, then any other row, which is marked read.
        if (row.SourceKey == SourceKeys.MangaDex && row.Chapter.ExternalUrl is { } external)
        {
            // Official chapters with external hosts — open on the publisher site.
            OpenInBrowser(external);
            // Opening the external chapter also counts it as read up to its number, the same as
            // the last branch does.
            await _progressStore.SetChaptersReadAsync(MediaSource.MangaDex, _manga.Id, row.Number);
            ApplyReadState(row.Number);
            return;
        }

        if (row.CanDownload)
        {
            // Downloadable chapters start the in-app reader on this chapter,
            // with prev/next across the sources that serve pages through us.
            var readable = _chapterRows.Where(r => r.CanDownload).ToList();
            var index = readable.FindIndex(r => ReferenceEquals(r, row));
            // The clicked row may have left _chapterRows if a gap-fill merge replaced the list
            // while the click was being handled.
            if (index < 0)
            {
                return;
            }

            var queue = readable.Select(r => new ReaderChapter(
                new ChapterRef(r.SourceKey, r.Chapter.SourceChapterId, r.Url),
                ReaderLabel(r), r.Number)).ToList();

            // The reader is opened with the queue before navigating, so the page is already set up
            // when it is shown.
            _readerPage.Open(_manga.Id, queue, index);
            NavigationHelper.FindNavigationView(this)?.Navigate(typeof(MangaReaderPage));
            return;
        }

        // Mark the clicked chapter and everything before it as read.
        // Confirmation is silent — the check icon appearing is the feedback.
        await _progressStore.SetChaptersReadAsync(MediaSource.MangaDex, _manga.Id, row.Number);
        ApplyReadState(row.Number);
    }

    /// <summary>
    /// The label uses the raw number string, so "12.5" shows as "Chapter 12.5". A blank number is
    /// treated as a oneshot.
    /// </summary>
    private static string ReaderLabel(ChapterRow row) => !string.IsNullOrWhiteSpace(row.Chapter.Number)
        ? "Chapter " + row.Chapter.Number
        : "Oneshot";

    /// <summary>Restores the downloaded/queued marks for the loaded chapters. A downloaded row
    /// only counts while its folder still exists, and a row is never left marked as queued
    /// after the queue has let go of it.</summary>
    private async Task ApplyDownloadStateAsync(Manga manga)
    {
        IReadOnlyList<DownloadedChapter> downloaded;
        try
        {
            downloaded = await _downloadStore.GetForMangaAsync(manga.Id);
        }
        catch (Exception)
        {
            // A database lookup shouldn't sink the chapter list — the flags redraw the next time.
            return;
        }

        // Records and rows are matched on the same ChapterDownloader.KeyOf key of manga id, source
        // key and source chapter id.
        var downloadedByKey = downloaded.ToDictionary(d => ChapterDownloader.KeyOf(d.MangaId,
            d.SourceKey, d.SourceChapterId));
        foreach (var row in _chapterRows)
        {
            // Placeholders and other non-downloadable rows never get a download badge.
            if (!row.CanDownload)
            {
                continue;
            }

            var key = ChapterDownloader.KeyOf(manga.Id, row.SourceKey, row.Chapter.SourceChapterId);
            if (downloadedByKey.TryGetValue(key, out var record))
            {
                // The record only counts while its folder is still on disk. Otherwise the row
                // falls through to the queued check below.
                if (Directory.Exists(record.FolderPath))
                {
                    row.IsDownloaded = true;
                    row.DownloadText = "Downloaded";
                    continue;
                }

                // Stale record: prune it rather than badging a chapter that isn't there.
                _ = _downloadStore.RemoveAsync(record.MangaId, record.SourceKey, record.SourceChapterId);
            }

            // This is checked even after a record was pruned, so a chapter that is being
            // downloaded again still shows Queued.
            if (_downloader.IsPending(manga.Id, row.SourceKey, row.Chapter.SourceChapterId))
            {
                row.DownloadText = "Queued";
            }
        }
    }

    private void Download_Click(object sender, RoutedEventArgs e)
    {
        if (_chapterRows.Count == 0)
        {
            return;
        }

        // Every row starts deselected. Only downloadable rows that are not yet downloaded can be
        // picked.
        _selecting = true;
        foreach (var row in _chapterRows)
        {
            row.IsSelected = false;
            row.IsSelectable = row.CanDownload && !row.IsDownloaded;
        }

        DownloadButton.Visibility = Visibility.Collapsed;
        SelectionBar.Visibility = Visibility.Visible;
        UpdateSelectionCount();
    }

    private void CancelSelection_Click(object sender, RoutedEventArgs e) => ExitSelectionMode();

    private void ExitSelectionMode()
    {
        // Selection flags are cleared on every row so a later entry into selection mode starts
        // empty.
        _selecting = false;
        foreach (var row in _chapterRows)
        {
            row.IsSelected = false;
            row.IsSelectable = false;
        }

        SelectionBar.Visibility = Visibility.Collapsed;
        DownloadButton.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// A checkbox toggle only needs the count and button refreshed.
    /// </summary>
    private void SelectBox_Click(object sender, RoutedEventArgs e) => UpdateSelectionCount();

    private void UpdateSelectionCount()
    {
        // Only rows that are both selectable and selected are counted, so a leftover IsSelected on
        // a row that cannot be selected is ignored.
        var count = _chapterRows.Count(r => r.IsSelectable && r.IsSelected);
        DownloadSelectedButton.Content = $"Download selected ({count})";
        DownloadSelectedButton.IsEnabled = count > 0;
    }

    private void DownloadSelected_Click(object sender, RoutedEventArgs e)
    {
        // The same selectable-and-selected filter used by the count decides what is downloaded.
        StartDownloads(_chapterRows.Where(r => r.IsSelectable && r.IsSelected).ToList());
    }

    private void DownloadAll_Click(object sender, RoutedEventArgs e)
    {
        // This ignores the selection and takes every downloadable row that is not downloaded yet,
        // whether or not selection mode is on.
        StartDownloads(_chapterRows.Where(r => r.CanDownload && !r.IsDownloaded).ToList());
    }

    private void StartDownloads(List<ChapterRow> rows)
    {
        var manga = _manga;
        // An empty request still closes the selection bar so the page does not stay in selection
        // mode.
        if (manga is null || rows.Count == 0)
        {
            ExitSelectionMode();
            return;
        }

        // Downloads keep the title the manga had when they were queued even if the source
        // listing renames it later.
        var title = manga.Attributes?.DisplayTitle ?? manga.Id;
        // Each request carries the chapter's source, id and URL, so the downloader can fetch it
        // without this page.
        var requests = rows.Select(r => new DownloadRequest(manga.Id, title,
            new ChapterRef(r.SourceKey, r.Chapter.SourceChapterId, r.Url),
            r.Chapter.Number)).ToList();

        // Rows show Queued straight away, before the downloader reports anything. Later progress
        // events overwrite it.
        foreach (var row in rows)
        {
            row.DownloadText = "Queued";
        }

        _downloader.Enqueue(requests);
        ExitSelectionMode();
    }

    private void OnDownloadProgress(object? sender, DownloadProgress e)
    {
        // Background priority puts the row update after pending input and rendering. The manga
        // check runs inside the action, so it compares against the manga on screen when it
        // executes.
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            if (_manga is null || e.Request.MangaId != _manga.Id)
            {
                return;
            }

            // Only downloadable rows are matched, by source key and source chapter id, because the
            // same number can exist in several sources.
            var row = _chapterRows.FirstOrDefault(r => r.CanDownload
                && r.SourceKey == e.Request.Chapter.SourceKey
                && r.Chapter.SourceChapterId == e.Request.Chapter.SourceChapterId);
            if (row is null)
            {
                return;
            }

            switch (e.State)
            {
                case DownloadState.Queued:
                    row.DownloadText = "Queued";
                    break;
                case DownloadState.Downloading:
                    // With PageCount 20 and PagesDone 3 the badge reads "3 / 20". Before the page
                    // count is known it reads "Starting…".
                    row.DownloadText = e.PageCount > 0 ? $"{e.PagesDone} / {e.PageCount}" : "Starting…";
                    break;
                case DownloadState.Completed:
                    row.IsDownloaded = true;
                    // A finished chapter can no longer be picked if selection mode is still open.
                    row.IsSelectable = false;
                    row.DownloadText = "Downloaded";
                    break;
                case DownloadState.Failed:
                    row.DownloadText = "Failed";
                    break;
                case DownloadState.Cancelled:
                    // A cancelled chapter goes back to an empty badge, the same as one that was
                    // never queued.
                    row.DownloadText = string.Empty;
                    break;
            }
        }));
    }

    // ---------- chapter gap filling ----------

    /// <summary>Kicks off the additive gap fill for the loaded manga. Each source's answer is
    /// merged into the list the moment it lands: scanlator chapters are added, MangaDex chapters
    /// nobody could supply are dropped, and the source chips update as statuses resolve.</summary>
    private async Task FillGapsAsync(Manga manga, IReadOnlyList<CachedChapter> mangaDexChapters,
        bool force)
    {
        // With no sources registered there are no chips and no fill.
        if (_registry.All.Count == 0)
        {
            return;
        }

        // These placeholder statuses have no link and are not marked unavailable, so every chip
        // renders as "checking…" apart from link-out sources.
        SetSourceChips(_registry.All.Select(s => new SourceStatus(s, null, false, null, 0)).ToList(), loading: true);

        GapFillResult result;
        try
        {
            result = await _gapFiller.FillAsync(manga.Id, TitlesOf(manga), mangaDexChapters,
                manga.Attributes?.LastChapter, force);
        }
        catch (Exception ex)
        {
            // When the fill fails, every source is marked unavailable with the same exception
            // message. ShortReason turns it into the chip text and the full message becomes the
            // tooltip.
            if (ReferenceEquals(_manga, manga))
            {
                SetSourceChips(_registry.All
                    .Select(s => new SourceStatus(s, null, true, ex.Message, 0)).ToList(),
                    loading: false);
            }

            return;
        }

        if (!ReferenceEquals(_manga, manga))
        {
            return;
        }

        // Kept so OpenLinkDialog can find the current link for a source.
        _sourceStatuses = result.Sources;
        SetSourceChips(result.Sources, loading: false);

        if (result.Filled.Count == 0)
        {
            return;
        }

        // Merge the filled chapters into the rows already on screen. MangaDex numbering wins:
        // a scanlator chapter is only added where no downloadable row already holds that
        // number, replacing any placeholder there.
        var rowsByNumber = _chapterRows.Where(r => r.Number is not null)
            .GroupBy(r => r.Number!.Value)
            .ToDictionary(g => g.Key, g => g.ToList());
        foreach (var chapter in result.Filled)
        {
            // A filled chapter without a number has no slot to merge into, so it is skipped.
            if (chapter.Number is not { } number)
            {
                continue;
            }

            if (rowsByNumber.TryGetValue(number, out var existing))
            {
                if (existing.Any(r => r.CanDownload))
                {
                    continue;
                }

                foreach (var placeholder in existing)
                {
                    _chapterRows.Remove(placeholder);
                }
            }

            // The row is labelled with the source's display name, falling back to its key if the
            // registry does not know it.
            var sourceName = _registry.Get(chapter.SourceKey)?.DisplayName ?? chapter.SourceKey;
            _chapterRows.Add(new ChapterRow(chapter, sourceName));
        }

        // Re-sorting creates a new list, which is why ItemsSource is reassigned further down.
        _chapterRows = _chapterRows.OrderBy(r => r.Number ?? double.MaxValue).ToList();

        // Progress is read again because it may have changed while the fill was running.
        var progress = await _progressStore.GetAsync(MediaSource.MangaDex, manga.Id);
        if (!ReferenceEquals(_manga, manga))
        {
            return;
        }

        ApplyReadState(progress?.ChaptersRead);
        await ApplyDownloadStateAsync(manga);
        if (!ReferenceEquals(_manga, manga))
        {
            return;
        }

        // Reassign so the ItemsControl picks up rows added since the initial load.
        ChapterList.ItemsSource = null;
        ChapterList.ItemsSource = _chapterRows;
        DownloadButton.IsEnabled = _chapterRows.Any(r => r.CanDownload);
        ChaptersStatus.Visibility = _chapterRows.Count == 0
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Every known title of the manga, in order of preference: English, then romanized
    /// titles, then other mostly-latin titles, then the rest.
    /// </summary>
    private static IReadOnlyList<string> TitlesOf(Manga manga)
    {
        var attrs = manga.Attributes;
        // Each title is stored with a rank, and titles with the same rank keep the order they were
        // added.
        var ranked = new List<(int Rank, string Title)>();
        void Add(string? language, string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            // Ranks: "en" gives 0, any language ending in "-ro" gives 1, titles with at least 80%
            // of characters below U+0250 (the Latin blocks) give 2, and the rest give 3. A null
            // language, as for DisplayTitle, can only get 2 or 3.
            var rank = language switch
            {
                "en" => 0,
                { } l when l.EndsWith("-ro", StringComparison.Ordinal) => 1,
                _ when IsMostlyLatin(value) => 2,
                _ => 3,
            };
            ranked.Add((rank, value.Trim()));
        }

        if (attrs?.Title is { } titles)
            foreach (var (language, title) in titles)
                Add(language, title);
        if (attrs?.AltTitles is { } altTitles)
            foreach (var alt in altTitles)
                foreach (var (language, title) in alt)
                    Add(language, title);
        Add(null, attrs?.DisplayTitle); // an untagged title is only a last resort

        // OrderBy is stable and Distinct keeps the first occurrence, so a title listed under
        // several languages keeps its best rank.
        return ranked.OrderBy(r => r.Rank).Select(r => r.Title).Distinct().ToList();
    }

    /// <summary>Whether the text is mostly latin script, so latin titles sort before
    /// CJK ones.</summary>
    private static bool IsMostlyLatin(string text)
        => text.Count(c => c < 0x250) >= text.Length * 0.8;

    private void SetSourceChips(IReadOnlyList<SourceStatus> statuses, bool loading)
    {
        // All chips are rebuilt from the given statuses, with no reuse of the old ones.
        SourceChips.Children.Clear();
        foreach (var status in statuses)
        {
            SourceChips.Children.Add(BuildSourceChip(status, loading));
        }
    }

    private UIElement BuildSourceChip(SourceStatus status, bool loading)
    {
        var source = status.Source;
        var link = status.Link;

        string text;
        string? action = null;
        RoutedEventHandler? onAction = null;
        // Sources whose pages open in the browser always show a link action, whatever their
        // loading or availability state.
        if (source.Capabilities.HasFlag(SourceCapabilities.LinkOut))
        {
            text = source.DisplayName;
            // The URL is copied into a local so the click handler opens the URL from when the chip
            // was built.
            var bound = link?.SourceUrl;

            if (bound is not null && link!.Status == SourceLinkStatus.Linked)
            {
                action = "Open ↗"; onAction = (_, _) => OpenInBrowser(bound);
            }
            else
            {
                // Link-out sources without a usable linked URL go straight to the paste-a-URL
                // dialog.
                action = "Set URL…"; onAction = (_, _) => OpenLinkDialog(source, pasteOnly: true);
            }
        }
        else if (loading)
        {
            text = source.DisplayName + ": checking…";
        }
        else if (status.Unavailable)
        {
            text = source.DisplayName + ": " + ShortReason(status.Error);
            action = "Retry"; onAction = (_, _) => RetrySources();
        }
        else switch (link?.Status)
        {
            case SourceLinkStatus.Linked:
                text = status.FilledCount > 0
                    ? $"{source.DisplayName} ✓ +{status.FilledCount} chapters"
                    : source.DisplayName + " ✓ nothing missing";
                action = "Change…"; onAction = (_, _) => OpenLinkDialog(source, pasteOnly: false);
                break;
            case SourceLinkStatus.NeedsPick:
                text = source.DisplayName + ": pick a match"; action = "Link…";
                onAction = (_, _) => OpenLinkDialog(source, pasteOnly: false);
                break;
            case SourceLinkStatus.Ignored:
                text = source.DisplayName + ": not used"; action = "Link…";
                onAction = (_, _) => OpenLinkDialog(source, pasteOnly: false);
                break;
            default:
                text = source.DisplayName + ": not found"; action = "Link…";
                onAction = (_, _) => OpenLinkDialog(source, pasteOnly: false);
                break;
        }

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock
        {
            Text = text,
            Style = Res<Style>("Text.Chip"),
            Foreground = Res<Brush>(status.Unavailable ? "Brush.Danger.Text" : "Brush.Text.Secondary"),
        });
        if (action is not null && onAction is not null)
        {
            var button = new Button
            {
                Content = action,
                Style = Res<Style>("Style.Link"),
                FontSize = 12,
                Padding = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            button.Click += onAction;
            row.Children.Add(button);
        }

        return new Border
        {
            Style = Res<Style>("Style.Chip"),
            Padding = new Thickness(12, 4, 8, 4),
            ToolTip = string.IsNullOrWhiteSpace(status.Error) ? null : status.Error,
            Child = row,
        };
    }

    /// <summary>The 403/timeout/etc. line behind an unavailable source, kept short in the chip.</summary>
    private static string ShortReason(string? error)
    {
        // The checks run in order and the first match wins. An error that mentions both HTTP 403
        // and a timeout reads "blocked by the site".
        if (string.IsNullOrWhiteSpace(error))
        {
            return "unavailable";
        }
        // This match is case-sensitive. The timeout check below is not.
        if (error.Contains("HTTP 403", StringComparison.Ordinal))
        {
            return "blocked by the site";
        }
        if (error.Contains("Timed out", StringComparison.OrdinalIgnoreCase)
            || error.Contains("timeout", StringComparison.OrdinalIgnoreCase))
        {
            return "timed out";
        }
        if (error.Contains("WebView2", StringComparison.Ordinal))
        {
            return "needs the WebView2 runtime";
        }
        if (error.Contains("check was not completed", StringComparison.Ordinal))
        {
            return "site check not completed";
        }

        return "unavailable";
    }

    /// <summary>Runs the source filler again, bypassing the chapter-set cache, after a
    /// failed check.</summary>
    private void RetrySources()
    {
        if (_manga is { } manga)
        {
            // The MangaDex chapters from the last load are reused, so no fresh chapter list is
            // fetched. force bypasses the gap filler's cache.
            _ = FillGapsAsync(manga, _mangaDexChapters, force: true);
        }
    }

    /// <summary>Link dialog for one source. <paramref name="pasteOnly"/> is the hosted-source
    /// flow: straight to paste-a-URL, no stored suggestions.</summary>
    private async void OpenLinkDialog(IMangaSource source, bool pasteOnly)
    {
        var manga = _manga;
        if (manga is null)
        {
            return;
        }

        // This is the link from the last fill result, which may be null. The dialog gets it as its
        // starting point.
        var existing = _sourceStatuses.FirstOrDefault(s => s.Source.Key == source.Key)?.Link;
        var dialog = new SourceLinkDialog(source, manga.Attributes?.DisplayTitle ?? string.Empty,
            existing, pasteOnly)
        {
            Owner = Window.GetWindow(this),
        };

        // A cancelled dialog or an empty result leaves the stored link as it is.
        if (dialog.ShowDialog() != true || dialog.Result is not { } picked)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        // An existing link object is changed in place. A new link is only created when there was
        // none.
        var link = existing ?? new SourceLink
        {
            MangaDexId = manga.Id,
            SourceKey = source.Key,
            LinkedAt = now,
        };
        link.UserConfirmed = true;
        link.LastCheckedAt = now;
        link.LastError = null;
        // Ignoring clears SourceMangaId but keeps any earlier SourceUrl and SourceTitle.
        if (picked.Ignore)
        {
            link.Status = SourceLinkStatus.Ignored;
            link.SourceMangaId = null;
        }
        else
        {
            link.Status = SourceLinkStatus.Linked;
            link.SourceMangaId = picked.SourceMangaId;
            link.SourceUrl = picked.Url;
            link.SourceTitle = picked.Title;
            // A manual choice is stored with the top match score and a fresh LinkedAt.
            link.MatchScore = 1;
            link.LinkedAt = now;
        }

        // Save, then clear the cache, then reload. The reload runs the gap fill again, which reads
        // the saved link.
        await _linkStore.UpsertAsync(link);

        // A changed link invalidates whatever the old one matched: the cached chapter sets.
        await _gapFiller.ClearChaptersAsync(manga.Id, source.Key);

        if (ReferenceEquals(_manga, manga))
        {
            await LoadChaptersAsync(manga);
        }
    }

    private static void OpenInBrowser(string url)
    {
        // Only web addresses are handed to the shell, so it always opens a browser.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return;
        }

        try
        {
            // The normalized AbsoluteUri is passed, not the raw string. UseShellExecute makes the
            // shell pick the handler.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
            // A missing/invalid browser association shouldn't surface as an app error.
        }
    }

    private async void AddToList_Click(object sender, RoutedEventArgs e)
    {
        if (_manga is null)
        {
            return;
        }

        var lists = await _listStore.GetListsAsync();
        // Only manga-kind lists are offered. Each choice records whether this manga is already in
        // that list.
        _choices = lists
            .Where(l => l.Kind == MediaKind.Manga)
            .Select(l => new ListChoice(l, AlreadyContains(l)))
            .ToList();

        ListChoices.ItemsSource = _choices;
        NoListsHint.Visibility = _choices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The new-list box is cleared each time the popup opens, so an earlier typed name is not
        // committed again.
        NewListName.Text = string.Empty;
        ListPopup.IsOpen = true;
    }

    /// <summary>
    /// A list contains the manga when an entry has MangaDex as its source and this manga's id.
    /// </summary>
    private bool AlreadyContains(UserList list) => _manga is not null
        && list.Entries.Any(x => x.Source == MediaSource.MangaDex && x.SourceId == _manga.Id);

    private async void CommitAdd_Click(object sender, RoutedEventArgs e)
    {
        if (_manga is null)
        {
            return;
        }

        // Add to every newly ticked list.
        var added = 0;
        // Lists are added to one at a time. Lists that already had the manga are skipped even if
        // they are ticked.
        foreach (var choice in _choices.Where(c => c.IsChecked && !c.AlreadyAdded))
        {
            if (await AddToListAsync(choice.List))
            {
                added++;
            }
        }

        // A typed name creates a new list and adds there.
        var typed = NewListName.Text?.Trim();
        if (!string.IsNullOrWhiteSpace(typed))
        {
            // The list is created even if adding the entry to it then returns false.
            var created = await _listStore.CreateListAsync(typed, MediaKind.Manga);
            if (await AddToListAsync(created))
            {
                added++;
            }
        }

        // The popup closes whatever happened. The confirmation only appears when at least one add
        // succeeded.
        ListPopup.IsOpen = false;

        if (added > 0)
        {
            Confirmation.Text = added == 1
                ? "Added to 1 list"
                : $"Added to {added} lists";
            Confirmation.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// _manga is dereferenced without a check. Every caller returns early when it is null.
    /// </summary>
    private async Task<bool> AddToListAsync(UserList list) => await _listStore.AddEntryAsync(
        list.Id, MediaSource.MangaDex, _manga!.Id,
        _manga.Attributes?.DisplayTitle ?? "(untitled)", _manga.CoverFileName);

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        NavigationHelper.FindNavigationView(this)?.Navigate(_backTarget);
    }

    private void HeroClip_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Re-round the backdrop whenever the hero's size changes, since the
        // Clip geometry is absolute (not derived from the element bounds).
        HeroClip.Clip = new RectangleGeometry(
            new Rect(0, 0, HeroClip.ActualWidth, HeroClip.ActualHeight),
            17, 17);
    }

    private async void Favorite_Click(object sender, RoutedEventArgs e)
    {
        if (_manga is null)
        {
            return;
        }

        const string favorites = "Favorites";
        // The Favorites list is found by exact name among manga lists and created if it is
        // missing.
        var list = (await _listStore.GetListsAsync())
            .FirstOrDefault(l => l.Kind == MediaKind.Manga && l.Name == favorites)
            ?? await _listStore.CreateListAsync(favorites, MediaKind.Manga);

        var added = await AddToListAsync(list);

        // A false result from the add is shown as the manga already being in Favorites.
        Confirmation.Text = added ? "Added to Favorites" : "Already in Favorites";
        Confirmation.Visibility = Visibility.Visible;
    }

    private void ChaptersHeader_Click(object sender, RoutedEventArgs e)
        => ChapterList.BringIntoView();

    /// <summary>
    /// Accent chips (tags) use the manga brush. Quiet chips (status, year, rating) use the
    /// secondary text brush.
    /// </summary>
    private static void AddChip(Panel panel, string text, bool accent = false)
    {
        panel.Children.Add(new Border
        {
            Style = Res<Style>(accent ? "Style.Chip.Accent" : "Style.Chip.Quiet"),
            Child = new TextBlock
            {
                Text = text,
                Style = Res<Style>("Text.Chip"),
                Foreground = Res<Brush>(accent ? "Brush.Manga" : "Brush.Text.Secondary"),
            },
        });
    }

    /// <summary>
    /// Looks up application-level resources only, not the page's own.
    /// </summary>
    private static T Res<T>(string key) => (T)Application.Current.Resources[key]!;

    /// <summary>
    /// Only the first character is upper-cased and the rest is left as it is. An empty string is
    /// returned unchanged.
    /// </summary>
    private static string Capitalize(string value)
        => value.Length == 0 ? value : char.ToUpperInvariant(value[0]) + value[1..];

    /// <summary>
    /// Parsed with the invariant culture and NumberStyles.Any. "12.5" gives 12, while "0", negative
    /// numbers, null, empty or unparseable text give null.
    /// </summary>
    private static int? ParseChapterNumber(string? value)
        => double.TryParse(value, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var n) && n > 0
            ? (int)Math.Floor(n)
            : null;
}
