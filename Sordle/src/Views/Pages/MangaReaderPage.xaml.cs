using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using Sordle.Core.Downloads;
using Sordle.Core.Models;
using Sordle.Core.Progress;
using Sordle.Core.Settings;
using Sordle.Core.Sources;
using Sordle.Media;

namespace Sordle.Views.Pages;

/// <summary>
/// Manga reader. Supports two modes — paged (one page at a time, arrow keys/clicks) and
/// vertical scroll (every page stacked, read top to bottom across chapters) — with per-media
/// mode persistence. Clicking a chapter (from a detail page or the chapter list) lands here
/// with the chapter list and the index to start on.
/// </summary>
public partial class MangaReaderPage : Page
{
    public const string DefaultModeSettingKey = "reader.defaultMode";

    /// <summary>Decode width for page images: above the reading column's max displayed width
    /// (so pages stay crisp), but well below the source's native size to keep memory flat.</summary>
    private const int DecodeWidth = 1000;

    /// <summary>
    /// The number of pages on each side of the current paged page that keep their decoded images.
    /// </summary>
    private const int KeepLoadedDistance = 3;

    private readonly IChapterPageSource _pageSource;
    private readonly IProgressStore _progressStore;
    private readonly ISettingsStore _settings;
    private readonly IDownloadStore _downloads;

    private readonly ObservableCollection<PageSlot> _verticalSlots = [];
    private Dictionary<string, DownloadedChapter> _downloaded = new();

    private IReadOnlyList<ReaderChapter> _chapters = [];
    private List<PageSlot> _slots = [];
    private string _mangaId = string.Empty;
    private int _index;
    private int _pageIndex;
    private int _loadGeneration;
    private bool _markedRead;
    private bool _urlsRefreshed;
    private ReaderMode _mode;
    private ScrollViewer? _scroller;

    public MangaReaderPage(
        IChapterPageSource pageSource,
        IProgressStore progressStore,
        ISettingsStore settings,
        IDownloadStore downloads)
    {
        _pageSource = pageSource;
        _progressStore = progressStore;
        _settings = settings;
        _downloads = downloads;

        InitializeComponent();

        PagesItems.ItemsSource = _verticalSlots;

        // The paged image's height tracks the viewport minus the chrome above it.
        TopBar.SizeChanged += (_, _) => UpdatePagedHeight();
    }

    /// <summary>
    /// Configure the reader with the chapter list and the index to start on.
    /// </summary>
    public void Open(string mangaId, IReadOnlyList<ReaderChapter> chapters, int index)
    {
        _mangaId = mangaId;
        _chapters = chapters;
        _index = index;
        // Fire-and-forget, so loading failures surface only through the status text.
        _ = OpenAsync();
    }

    private async Task OpenAsync()
    {
        _mode = await ResolveModeAsync();
        ApplyMode();
        await LoadDownloadMapAsync();
        // The mode is resolved before pages load so RenderCurrent builds the right view, and the
        // download map is loaded before the first page lookup so offline copies are used.
        await LoadCurrentAsync();
    }

    /// <summary>Index of this manga's downloaded chapters, checked before hitting the source
    /// (offline reading). The map persists for the page's lifetime, so a chapter downloaded
    /// mid-read is picked up the next time the reader opens.</summary>
    private async Task LoadDownloadMapAsync()
    {
        var map = new Dictionary<string, DownloadedChapter>();
        try
        {
            foreach (var d in await _downloads.GetForMangaAsync(_mangaId))
            {
                // The key format must match the lookup in ResolvePagesAsync: source key, a pipe,
                // then the chapter id.
                map[d.SourceKey + "|" + d.SourceChapterId] = d;
            }
        }
        catch
        {
            // Read online instead of failing the reader over a catalog read.
        }

        _downloaded = map;
    }

    /// <summary>Pages for a chapter: its downloaded files (added order) when present on disk —
    /// offline reads are instant, no CDN involved — otherwise the source's listing.</summary>
    private async Task<IReadOnlyList<SourcePage>> ResolvePagesAsync(ReaderChapter chapter)
    {
        if (_downloaded.TryGetValue(chapter.Ref.SourceKey + "|" + chapter.Ref.SourceChapterId, out var d)
            && Directory.Exists(d.FolderPath))
        {
            // The sort is ordinal by file name, so pages stay in order only if their names sort
            // that way. For example, "10.jpg" sorts before "2.jpg" unless the names are
            // zero-padded.
            var files = Directory.GetFiles(d.FolderPath).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).ToList();
            if (files.Count > 0)
            {
                ChapterLabel.Text = chapter.Label + "   ·   offline copy";
                return files.Select(f => new SourcePage(f)).ToList();
            }
        }

        return await _pageSource.GetPagesAsync(chapter.Ref);
    }

    /// <summary>True when a page is already on disk (a downloaded file) rather than a network
    /// URL — local pages skip the source's header enrichment and URL refresh (no HTTP needed).</summary>
    private static bool IsLocalFile(SourcePage page) => !page.Url.Contains("://", StringComparison.Ordinal);

    /// <summary>Per-media mode if set, else the default set in Settings (falling back to paged).</summary>
    private async Task<ReaderMode> ResolveModeAsync()
    {
        var media = await _progressStore.GetAsync(MediaSource.MangaDex, _mangaId);
        if (media?.ReaderMode is { } stored)
        {
            return stored;
        }

        // The default is parsed case-insensitively. A missing or unrecognised value falls back to
        // Paged.
        return Enum.TryParse(await _settings.GetAsync(DefaultModeSettingKey), ignoreCase: true, out ReaderMode m)
            ? m
            : ReaderMode.Paged;
    }

    private async Task LoadCurrentAsync(bool startAtEnd = false)
    {
        // An out-of-range index does nothing and leaves the current chapter on screen.
        if (_index < 0 || _index >= _chapters.Count)
        {
            return;
        }

        // Each load takes a new generation number, and every await below compares against it so
        // stale work is dropped. For example, opening chapter 5 runs as generation 7; pressing
        // next before its pages arrive starts generation 8, and generation 7's page list and bytes
        // are then discarded.
        int generation = ++_loadGeneration;
        var chapter = _chapters[_index];
        _markedRead = false;
        _urlsRefreshed = false;
        _slots = [];
        _verticalSlots.Clear();
        PagedHost.Content = null;
        PageCounter.Text = string.Empty;
        ChapterLabel.Text = chapter.Label;
        ShowStatus("Loading pages…");
        UpdateNavButtons();
        // Returns the shared scroll position to the top, so the new chapter starts at its first
        // page in both modes.
        _scroller?.ScrollToTop();

        try
        {
            var pages = await ResolvePagesAsync(chapter);
            // The user moved to another chapter while the listing was in flight, so this result
            // must not overwrite that chapter's slots or status.
            if (generation != _loadGeneration)
            {
                return;
            }

            if (pages.Count == 0)
            {
                ShowStatus("No pages found for this chapter.");
                return;
            }

            HideStatus();
            _slots = pages.Select((p, i) => new PageSlot(i, p)).ToList();
            // When continuing backwards, this lands on the previous chapter's last page. For
            // example, a 20-page chapter opens at index 19.
            _pageIndex = startAtEnd ? _slots.Count - 1 : 0;
            RenderCurrent(generation);
        }
        catch
        {
            if (generation != _loadGeneration)
            {
                return;
            }

            ShowStatus("Couldn't load this chapter — try again.");
        }
    }

    /// <summary>Brings the active mode's view up: vertical loads and stacks every page,
    /// paged shows (and preloads around) the current one.</summary>
    private void RenderCurrent(int generation)
    {
        // Vertical mode puts every slot into the bound collection and loads them one after
        // another. Paged mode shows only the current page and its neighbours.
        if (_mode == ReaderMode.Vertical)
        {
            _verticalSlots.Clear();
            foreach (var slot in _slots)
            {
                _verticalSlots.Add(slot);
            }

            _ = LoadAllAsync(generation);
        }
        else
        {
            ShowPage();
        }

        UpdateNavButtons();
    }

    /// <summary>Sequential prefetch for vertical mode (scrolling stays instant, and pages
    /// evicted by the windowed paged view are filled back in).</summary>
    private async Task LoadAllAsync(int generation)
    {
        foreach (var slot in _slots)
        {
            if (generation != _loadGeneration)
            {
                return;
            }

            await EnsureLoadingAsync(slot, generation);
        }
    }

    /// <summary>First attempt and <see cref="RetryPage_Click"/> both run through here —
    /// a single shared task per slot, so a page never downloads or decodes twice at once.</summary>
    private Task EnsureLoadingAsync(PageSlot slot, int generation)
    {
        // A slot that already has an image, or is marked failed, returns at once. A failed page
        // loads again only after RetryPage_Click clears Failed.
        if (slot.Image is not null || slot.Failed)
        {
            return Task.CompletedTask;
        }

        // If a download is already in flight, REUSE it — never start a duplicate fetch of
        // the same page. (A completed task falls through so a failed load can be retried.)
        var existing = slot.LoadTask;
        if (existing is not null && !existing.IsCompleted)
        {
            return existing;
        }

        slot.LoadTask = LoadSlotAsync(slot, generation);
        return slot.LoadTask;
    }

    private async Task LoadSlotAsync(PageSlot slot, int generation)
    {
        slot.IsLoading = true;
        try
        {
            byte[] data;
            if (IsLocalFile(slot.Page))
            {
                data = await File.ReadAllBytesAsync(slot.Page.Url);
            }
            else
            {
                data = await _pageSource.GetPageBytesAsync(slot.Page);
            }

            // A stale result leaves the slot with no image and not failed. A later
            // EnsureLoadingAsync can still fill it, because its completed task falls through.
            if (generation != _loadGeneration)
            {
                return;
            }

            var image = ImageCache.FromBytes(data, DecodeWidth);
            if (image is null)
            {
                slot.Failed = true;
                return;
            }

            slot.Image = image;
        }
        catch
        {
            // Only failures from the current generation are shown, so a page that failed for a
            // chapter already left behind never shows the retry prompt.
            if (generation == _loadGeneration)
            {
                slot.Failed = true;
            }
        }
        finally
        {
            // Runs on every exit, including stale returns, so IsLoading never stays stuck. The
            // paged window relies on IsLoading to decide what it may release.
            slot.IsLoading = false;
        }
    }

    /// <summary>Retry a page that failed to load (clears the failure, restores focus for keys).</summary>
    private async void RetryPage_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is PageSlot slot)
        {
            int generation = _loadGeneration;

            // Expiring tokens are the usual cause of a late failure: pull a fresh page list
            // (the repository invalidates its cache) BEFORE retrying, so a retry mints new
            // URLs instead of replaying the dead ones. Once per page set.
            if (!_urlsRefreshed && _slots.Count > 0 && !IsLocalFile(_slots[0].Page))
            {
                // Set before the await, so a second retry click during the refresh does not start
                // a second listing request.
                _urlsRefreshed = true;
                try
                {
                    var fresh = await _pageSource.GetPagesAsync(_chapters[_index].Ref);
                    if (generation != _loadGeneration)
                    {
                        return;
                    }

                    // Only indexes present in both lists are updated. If the fresh listing has a
                    // different length, extra fresh pages are ignored and extra existing slots
                    // keep their old page.
                    for (int i = 0; i < Math.Min(fresh.Count, _slots.Count); i++)
                    {
                        _slots[i].Page = fresh[i];
                    }
                }
                catch
                {
                    // Retry with what we have; the load below handles its own failure.
                }
            }

            // Must be cleared before EnsureLoadingAsync, which otherwise returns immediately for a
            // failed slot.
            slot.Failed = false;
            Focus();
            await EnsureLoadingAsync(slot, generation);
        }
    }

    /// <summary>Paged mode: show the current page (windowed — peers loaded/released around it)
    /// and auto-mark read when it's the chapter's last page.</summary>
    private void ShowPage()
    {
        if (_slots.Count == 0)
        {
            return;
        }

        _pageIndex = Math.Clamp(_pageIndex, 0, _slots.Count - 1);
        var slot = _slots[_pageIndex];
        PagedHost.Content = slot;
        PageCounter.Text = $"{_pageIndex + 1} / {_slots.Count}";

        int generation = _loadGeneration;
        _ = EnsureLoadingAsync(slot, generation);
        if (_pageIndex + 1 < _slots.Count)
        {
            _ = EnsureLoadingAsync(_slots[_pageIndex + 1], generation);
        }

        if (_pageIndex > 0)
        {
            _ = EnsureLoadingAsync(_slots[_pageIndex - 1], generation);
        }

        foreach (var far in _slots)

        {
            // Keeps a window around the current page. With a distance of 3 and the current page at
            // index 10, indexes 7 to 13 stay loaded and the rest are released. Slots still loading
            // are skipped.
            if (Math.Abs(far.Index - _pageIndex) > KeepLoadedDistance && !far.IsLoading)
            {
                far.Release();
            }
        }

        UpdateNavButtons();
        UpdatePagedHeight();
        // Reaching the last page marks the chapter read, so a one-page chapter is marked the
        // moment it is shown.
        if (_pageIndex == _slots.Count - 1)
        {
            _ = MarkCurrentReadAsync();
        }
    }

    private void NextPage()
    {
        if (_mode == ReaderMode.Paged && _slots.Count > 0 && _pageIndex < _slots.Count - 1)
        {
            _pageIndex++;
            ShowPage();
        }
        else
        {
            _ = GoToChapterAsync(_index + 1);
        }
    }

    private void PrevPage()
    {
        if (_mode == ReaderMode.Paged && _slots.Count > 0 && _pageIndex > 0)
        {
            _pageIndex--;
            ShowPage();
        }
        else
        {
            _ = GoToChapterAsync(_index - 1, startAtEnd: true);
        }
    }

    /// <param name="target">Target chapter index (ignored outside the chapter list).</param>
    /// <param name="startAtEnd">Paged mode: land on the target chapter's LAST page — used when
    /// continuing backwards past a chapter's first page.</param>
    private async Task GoToChapterAsync(int target, bool startAtEnd = false)
    {
        if (target < 0 || target >= _chapters.Count)
        {
            return;
        }

        // Only forward moves mark the chapter being left as read. Going back never lowers
        // progress.
        if (target > _index)
        {
            await MarkCurrentReadAsync();
        }

        _index = target;
        await LoadCurrentAsync(startAtEnd);
    }

    /// <summary>Marks chapters read up to the current one, forward-only.</summary>
    private async Task MarkCurrentReadAsync()
    {
        if (_markedRead || _index < 0 || _index >= _chapters.Count)
        {
            return;
        }

        // Set BEFORE the awaits: vertical mode's scroll events re-trigger this while the
        // progress write is still in flight, which would otherwise write the same position
        // repeatedly.
        _markedRead = true;
        // A chapter without a number still leaves _markedRead set, so it is not re-attempted on
        // every scroll event.
        if (_chapters[_index].Number is not { } current)
        {
            return;
        }

        var progress = await _progressStore.GetAsync(MediaSource.MangaDex, _mangaId);
        double read = progress?.ChaptersRead ?? 0;
        // Forward-only. If 12 chapters are stored, reading chapter 10 writes nothing, while
        // reading chapter 12.5 writes 12.5.
        if (current > read)
        {
            await _progressStore.SetChaptersReadAsync(MediaSource.MangaDex, _mangaId, current);
        }
    }

    private void UpdateNavButtons()
    {
        bool hasPrev = _index > 0;
        bool hasNext = _index < _chapters.Count - 1;
        PrevButtonTop.IsEnabled = PrevButtonBottom.IsEnabled = hasPrev;
        NextButtonTop.IsEnabled = NextButtonBottom.IsEnabled = hasNext;

        // Paged mode's arrow buttons step pages and chapter-wrap past the ends, so they
        // stay enabled while either direction is still possible.
        PrevPageButton.IsEnabled = _pageIndex > 0 || hasPrev;
        // With no slots, _slots.Count − 1 is −1, so this button depends only on hasNext.
        NextPageButton.IsEnabled = _pageIndex < _slots.Count - 1 || hasNext;
    }

    private async void Prev_Click(object sender, RoutedEventArgs e)
    {
        Focus();
        await GoToChapterAsync(_index - 1);
    }

    private async void Next_Click(object sender, RoutedEventArgs e)
    {
        Focus();
        await GoToChapterAsync(_index + 1);
    }

    private void PrevPage_Click(object sender, RoutedEventArgs e)
    {
        Focus();
        PrevPage();
    }

    private void NextPage_Click(object sender, RoutedEventArgs e)
    {
        Focus();
        NextPage();
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        NavigationHelper.FindNavigationView(this)?.Navigate(typeof(MangaDetailsPage));
    }

    private async void ModeToggle_Click(object sender, RoutedEventArgs e)
    {
        _mode = _mode == ReaderMode.Paged ? ReaderMode.Vertical : ReaderMode.Paged;
        ApplyMode();
        // Re-renders the already-loaded chapter under the same generation, with no refetch. In
        // vertical mode, LoadAllAsync refills pages the paged window released.
        RenderCurrent(_loadGeneration);
        Focus(); // hand keys back to the page, not the (pointer-focusable) toggle button
        await _progressStore.SetReaderModeAsync(MediaSource.MangaDex, _mangaId, _mode);
    }

    /// <summary>Paged mode's page row and single-page host show only in paged mode; the
    /// stacked pages and the bottom chapter nav show only in vertical mode.</summary>
    private void ApplyMode()
    {
        bool paged = _mode == ReaderMode.Paged;
        ModeToggle.Content = paged ? "Mode: Paged" : "Mode: Vertical";
        PageRow.Visibility = paged ? Visibility.Visible : Visibility.Collapsed;
        PagedHost.Visibility = paged ? Visibility.Visible : Visibility.Collapsed;
        PagesItems.Visibility = paged ? Visibility.Collapsed : Visibility.Visible;
        BottomNav.Visibility = paged ? Visibility.Collapsed : Visibility.Visible;
        if (paged)
        {
            // Pages released here stay in _slots, so switching back to vertical mode can re-add
            // them.
            _verticalSlots.Clear(); // release the stacked pages' bitmaps
        }

        UpdatePagedHeight();
    }

    private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Let real shortcuts (Alt+Left/Right navigation, Ctrl combos) through untouched.
        if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) != 0)
        {
            return;
        }

        // Left/A and Right/D go through NextPage/PrevPage, which move by page in paged mode and by
        // chapter in vertical mode.
        switch (e.Key)
        {
            case Key.Left:
            case Key.A:
                PrevPage();
                break;

            case Key.Right:
            case Key.D:
                NextPage();
                break;

            case Key.Home:
                if (_mode == ReaderMode.Paged)
                {
                    _pageIndex = 0;
                    ShowPage();
                }
                else
                {
                    _scroller?.ScrollToTop();
                }

                break;

            case Key.End:
                if (_mode == ReaderMode.Paged)
                {
                    // With an empty chapter this sets −1, and ShowPage returns before using it.
                    _pageIndex = _slots.Count - 1;
                    ShowPage();
                }
                else
                {
                    _scroller?.ScrollToEnd();
                }

                break;

            // Space belongs to WPF's default key navigation (focusing and activating the
            // focused button — the toggle would otherwise grab it). Load-time focus and
            // every click already return to the page.
            case Key.Space:
                return;

            default:
                return;
        }

        e.Handled = true;
    }

    /// <summary>Clicking anywhere in the page reclaims keyboard focus (the toggle and control
    /// buttons can steal it), so the arrow keys never go dead until the reader reloads.</summary>
    private void Page_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Focus is taken only when it is outside the page, so clicks inside the page's own
        // controls keep their focus.
        if (!IsKeyboardFocusWithin)
        {
            Focus();
        }
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        _scroller = FindAncestorScrollViewer(this);
        if (_scroller is not null)
        {
            _scroller.SizeChanged += Scroller_SizeChanged;
            _scroller.ScrollChanged += Scroller_ScrollChanged;
        }

        UpdatePagedHeight();
        // Deferred to ContextIdle so focus lands after layout and the first keypress reaches the
        // reader.
        Dispatcher.BeginInvoke(new Action(() => Keyboard.Focus(this)),
            System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        if (_scroller is null)
        {
            return;
        }

        // Loaded subscribes again on the next visit. Clearing _scroller also makes
        // UpdatePagedHeight drop the height cap while detached.
        _scroller.SizeChanged -= Scroller_SizeChanged;
        _scroller.ScrollChanged -= Scroller_ScrollChanged;
        _scroller = null;
    }

    private void Scroller_SizeChanged(object sender, SizeChangedEventArgs e) => UpdatePagedHeight();

    /// <summary>Reaching the bottom of the vertical stream marks the chapter read — the
    /// vertical-mode counterpart of the paged last-page trigger; forward-only and once per
    /// chapter (<see cref="MarkCurrentReadAsync"/> guards both). The last page only counts
    /// as READ once it has actually rendered — a large scan is typically still decoding
    /// when the fast scroll reaches the end.</summary>
    private void Scroller_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (_mode != ReaderMode.Vertical || _markedRead || _slots.Count == 0
            || sender is not ScrollViewer s)
        {
            return;
        }

        // The 2-pixel slack absorbs layout rounding, so the bottom still counts when the offset
        // stops just short of the extent. The last page must have an image, so reaching an empty
        // placeholder does not count as reading it.
        if (s.VerticalOffset + s.ViewportHeight >= s.ExtentHeight - 2
            && _slots[^1].Image is not null)
        {
            _ = MarkCurrentReadAsync();
        }
    }

    /// <summary>Paged mode: cap the displayed page's height to the viewport minus the
    /// chrome above it (and the status text's height when shown), so the page fits the
    /// viewport instead of scrolling. Cleared for vertical mode, where scrolling is the point.</summary>
    private void UpdatePagedHeight()
    {
        if (_mode != ReaderMode.Paged || _scroller is null || _scroller.ViewportHeight <= 0)
        {
            PagedHost.ClearValue(MaxHeightProperty);
            return;
        }

        double chrome = Root.Margin.Top + Root.Margin.Bottom
            + TopBar.ActualHeight + TopBar.Margin.Bottom
            + (StatusText.Visibility == Visibility.Visible
                ? StatusText.ActualHeight + StatusText.Margin.Bottom
                : 0);

        // The floor of 240 keeps the page visible in very short windows. For example, a 900
        // viewport with 80 of chrome gives 900 − 80 − 4 = 816.
        PagedHost.MaxHeight = Math.Max(240, _scroller.ViewportHeight - chrome - 4);
    }

    private static ScrollViewer? FindAncestorScrollViewer(DependencyObject start)
    {
        for (var parent = VisualTreeHelper.GetParent(start); parent is not null; parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent is ScrollViewer sv)
            {
                return sv;
            }
        }

        return null;
    }

    private void ShowStatus(string text)
    {
        StatusText.Text = text;
        StatusText.Visibility = Visibility.Visible;
        UpdatePagedHeight();
    }

    private void HideStatus()
    {
        StatusText.Visibility = Visibility.Collapsed;
        UpdatePagedHeight();
    }
}
