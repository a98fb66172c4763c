/*
 * Builds the manga landing page: a hero spotlight, a continue-reading shelf and a new-chapters
 * shelf taken from the user's MangaDex manga lists and saved progress, and a results strip that
 * shows trending titles until a search replaces it with paged results. On each Loaded the page
 * fits the hero and fetches trending only while its flag is clear. It then re-stamps list badges
 * and rebuilds the shelves, and that rebuild ends by choosing the hero. Typing is debounced by a
 * timer, while Enter and the search button skip the wait. A generation counter, shared by
 * ShowTrending, SearchAsync and FetchSearchPageAsync, makes late search responses drop themselves.
 * ListChoice and ChapterRow are bindable rows that raise property-change notifications: one for
 * picking lists, one for a chapter with its label, date text, resource brushes and selection and
 * download state.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Sordle.Api;
using Sordle.Api.MangaDex;
using Sordle.Api.MangaDex.Models;
using Sordle.Core.Lists;
using Sordle.Core.Models;
using Sordle.Core.Progress;
using Sordle.Core.Sources;
using Sordle.Media;
using Sordle.Services;
using System.Globalization;
using System.Windows.Media;

namespace Sordle.Views.Pages;

/// <summary>
/// The "Manga" nav item: a spotlight, the reading shelves, and a strip of
/// trending titles under a search box whose MangaDex results replace it.
/// </summary>
public partial class MangaPage : Page
{
    /// <summary>
    /// Cached MangaDex client, used here for trending, search, chapter lists and single-title
    /// lookups.
    /// </summary>
    private readonly CachedMangaDexService _mangaDex;
    private readonly MangaDetailsPage _detailsPage;
    private readonly MangaReaderPage _readerPage;
    private readonly IListStore _listStore;
    private readonly IProgressStore _progressStore;
    private readonly NewChapterTracker _newChapters;
    /// <summary>
    /// An observable collection, so pages appended by Load more show up without resetting
    /// ItemsSource; it is reused across searches and cleared when a first page arrives.
    /// </summary>
    private readonly ObservableCollection<MangaCard> _searchResults = [];
    private readonly DispatcherTimer _searchDebounce;
    /// <summary>
    /// The card shown in the hero. The hero buttons act on it, and LoadHeroArtAsync compares
    /// against it to drop art for a pick that has since been replaced.
    /// </summary>
    private MangaCard? _featured;
    /// <summary>
    /// Kept apart from the search results so that clearing the search box can put the trending
    /// strip back without fetching it again.
    /// </summary>
    private List<MangaCard> _trendingCards = [];
    private List<MangaCard> _continueCards = [];
    private List<MangaCard> _newCards = [];
    /// <summary>
    /// True once a trending load has started. It is cleared by a content-rating change or a failed
    /// load.
    /// </summary>
    private bool _trendingLoaded;

    // Paged search: generation guards against a search that was overtaken by a
    // newer one landing late and overwriting its results.
    private const int SearchPageSize = 40;
    /// <summary>
    /// With 40 per page, offsets run 0, 40, … 9960; at 9960 the sum 9960 + 40 reaches 10,000, so no
    /// Load more is offered after that page.
    /// </summary>
    private const int MaxOffset = 10_000; // the API refuses paging past this
    /// <summary>
    /// The query that Load more keeps paging, taken at search time, so later edits in the box don't
    /// change which query is paged.
    /// </summary>
    private string _activeSearchTitle = string.Empty;
    /// <summary>
    /// The offset of the most recently requested page. It is reset by a new search, advanced by
    /// Load more, and rolled back when an appended page fails.
    /// </summary>
    private int _searchOffset;
    /// <summary>
    /// Bumped by every new search and by ShowTrending. A fetch compares its captured value against
    /// this to know whether it is still current.
    /// </summary>
    private int _searchGeneration;

    /// <summary>
    /// Stores the services, subscribes to rating changes, fills the skeleton strip, sets up the
    /// debounce timer and hooks Loaded.
    /// </summary>
    public MangaPage(
        CachedMangaDexService mangaDex,
        MangaDetailsPage detailsPage,
        MangaReaderPage readerPage,
        IListStore listStore,
        IProgressStore progressStore,
        NewChapterTracker newChapters,
        ContentRatings ratings)
    {
        _mangaDex = mangaDex;
        _detailsPage = detailsPage;
        _readerPage = readerPage;
        _listStore = listStore;
        _progressStore = progressStore;
        _newChapters = newChapters;

        // The list reloads over the network on the next visit; no need to
        // refetch while the page sits unvisited.
        ratings.Changed += (_, _) => _trendingLoaded = false;

        // Must run before SkeletonPanel is used below, because the named elements come from the
        // XAML it loads.
        InitializeComponent();

        // Fourteen placeholders stay visible until the trending load collapses the panel in its
        // finally block.
        for (var i = 0; i < 14; i++)
            SkeletonPanel.Children.Add(MakeSkeleton());

        // Each keystroke restarts this timer, so a search fires only after typing has paused for
        // 350 ms.
        _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        _searchDebounce.Tick += OnSearchDebounceTick;

        Loaded += OnLoaded;
    }

    /// <summary>
    /// Runs on every Loaded. Badges are stamped again from fresh tracked titles, so list changes
    /// made since the last visit appear on the cards already on screen.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        FitHero();

        if (!_trendingLoaded)
        {
            // The flag is set before awaiting, so a second Loaded during the fetch won't start
            // another load. A change in content ratings or a failed load clears it, which
            // refetches on the next visit.
            _trendingLoaded = true;
            await LoadTrendingAsync();
        }

        // Covers both the trending strip and any search results, whichever is currently shown.
        await ApplyBadgesAsync(_trendingCards.Concat(_searchResults));
        await LoadShelvesAsync();
    }

    /// <summary>
    /// Trims the hero on narrow windows: the mascot goes first, then the
    /// cover, so the title and its buttons always fit.
    /// </summary>
    private void Page_SizeChanged(object sender, SizeChangedEventArgs e) => FitHero();

    /// <summary>
    /// Clipping has to follow the hero's actual size; a fixed rectangle would
    /// leave its contents free to bleed past the rounded corners.
    /// </summary>
    private void HeroClip_SizeChanged(object sender, SizeChangedEventArgs e)
        => HeroClip.Clip = new RectangleGeometry(
            new Rect(0, 0, HeroClip.ActualWidth, HeroClip.ActualHeight), 17, 17);

    /// <summary>
    /// At a width of 1000, for example, the mascot is hidden (below 1250) and the cover stays (at
    /// least 900).
    /// </summary>
    private void FitHero()
    {
        HeroMascot.Visibility = ActualWidth >= 1250 ? Visibility.Visible : Visibility.Collapsed;
        HeroCoverShell.Visibility = ActualWidth >= 900 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Stamps each card's list badge from what the user tracks.</summary>
    private async Task ApplyBadgesAsync(IEnumerable<MangaCard> cards)
    {
        // A card not found in the tracked map gets null, which also clears a badge it had before.
        try
        {
            var tracked = await _listStore.GetTrackedTitlesAsync(MediaKind.Manga);
            foreach (var card in cards)
                card.ListName = tracked.TryGetValue(card.Id, out var name) ? name : null;
        }
        catch (Exception)
        {
            // A badge that can't be read is just absent.
        }
    }

    private async Task LoadTrendingAsync()
    {
        try
        {
            // The fetched list is turned into fresh cards, replacing any previous trending cards.
            var manga = await _mangaDex.GetTrendingAsync();
            _trendingCards = ToCards(manga);
            // A search on screen keeps its results and status; clearing the box shows the strip.
            if (string.IsNullOrWhiteSpace(SearchBox.Text))
                ShowTrending();
            // Covers are loaded after the strip is bound; each card gets its image when its own
            // fetch completes.
            LoadCovers(_trendingCards);
        }
        catch (Exception)
        {
            // Clearing the flag makes the next Loaded try the fetch again.
            _trendingLoaded = false;
            if (string.IsNullOrWhiteSpace(SearchBox.Text))
            {
                ResultsStatus.Text = "Couldn't load trending titles. Check your connection.";
                ResultsStatus.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            // Runs on success and on failure alike, so the placeholders never outlive the first
            // attempt.
            SkeletonPanel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Stopping the timer keeps a pending search from firing. Bumping the generation makes any
    /// search page still in flight discard itself when it lands.
    /// </summary>
    private void ShowTrending()
    {
        _searchDebounce.Stop();
        _searchGeneration++;
        SectionHeader.Text = "Trending";
        SectionSub.Text = "this week on MangaDex";
        ClearButton.Visibility = Visibility.Collapsed;
        LoadMoreButton.Visibility = Visibility.Collapsed;
        ResultsItems.ItemsSource = _trendingCards;
        var empty = _trendingCards.Count == 0;
        // The text is always set, but it only shows when the strip is empty.
        ResultsStatus.Text = "No trending titles found.";
        ResultsStatus.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The top of the page: your continue-reading shelf and what's new on your
    /// Reading list, with the hero above them.
    /// </summary>
    private async Task LoadShelvesAsync()
    {
        try
        {
            // Reads every list, keeps the manga ones, and gathers their MangaDex entries.
            var lists = await _listStore.GetListsAsync();
            var mangaLists = lists.Where(l => l.Kind == MediaKind.Manga).ToList();
            // A title on several lists is kept once, as its first occurrence, so it can't fill two
            // slots on a shelf.
            var entries = mangaLists
                .SelectMany(l => l.Entries)
                .Where(e => e.Source == MediaSource.MangaDex)
                .GroupBy(e => e.SourceId)
                .Select(g => g.First())
                .ToList();

            var tracked = await _listStore.GetTrackedTitlesAsync(MediaKind.Manga);
            // Progress for every gathered title is read in one call. Entries with no progress or
            // zero chapters read are left off the continue shelf, which keeps the 12 read most
            // recently.
            var progress = await _progressStore.GetManyAsync(MediaSource.MangaDex, entries.Select(e => e.SourceId));

            // In Progress, most recently read first.
            _continueCards = [.. entries
                .Select(e => (Entry: e, Progress: progress.GetValueOrDefault(e.SourceId)))
                .Where(x => x.Progress?.ChaptersRead is > 0)
                .OrderByDescending(x => x.Progress!.UpdatedAt)
                .Take(12)
                .Select(x =>
                {
                    var card = MangaCard.FromEntry(x.Entry);
                    card.ListName = tracked.GetValueOrDefault(x.Entry.SourceId);
                    card.ReadUpTo = x.Progress!.ChaptersRead;
                    card.LastRead = x.Progress.UpdatedAt;
                    card.Meta = ProgressText(x.Progress);
                    // The bar fraction: 62 read of 199 gives about 0.31. Reading past the stated
                    // total clamps to 1. An unknown or zero total gives -1.
                    card.Progress = x.Progress.TotalChapters is > 0
                        ? Math.Clamp(x.Progress.ChaptersRead!.Value / x.Progress.TotalChapters!.Value, 0, 1)
                        : -1;
                    return card;
                })];
            ContinueShelf.ItemsSource = _continueCards;
            ContinueCount.Text = _continueCards.Count == 1 ? "1 title" : $"{_continueCards.Count} titles";
            ContinueSection.Visibility = _continueCards.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            LoadCovers(_continueCards);

            // Only the default list named "Reading" feeds this shelf; if there is none, the shelf
            // is treated as empty.
            var reading = mangaLists.FirstOrDefault(l => l.IsDefault && l.Name == "Reading")?.Entries
                ?? [];
            if (reading.Count == 0)
            {
                SetNewStatus("Search for a title below and add it to Reading; new chapters show up here.");
                _newCards = [];
            }
            else
            {
                // Fourteen days back from now, which is the window that counts as new.
                var cutoff = DateTimeOffset.UtcNow.AddDays(-14);
                var found = new List<(MangaCard Card, DateTimeOffset Latest)>();
                foreach (var entry in reading)
                {
                    // Chapter lists are fetched one Reading entry at a time, in turn.
                    var chapters = await _mangaDex.GetChaptersAsync(entry.SourceId, entry.Title);
                    // The first chapter in the returned list is treated as the latest. A title is
                    // skipped when that chapter has no date or is older than the cutoff.
                    var latest = chapters.FirstOrDefault();
                    if (latest?.PublishedAt is not { } latestAt || latestAt < cutoff)
                        continue;

                    // Chapters published 3, 9 and 20 days ago count as "2 new", because only the
                    // first two fall inside the window.
                    var newCount = chapters.Count(c => c.PublishedAt is { } at && at >= cutoff);
                    var card = MangaCard.FromEntry(entry);
                    card.ListName = tracked.GetValueOrDefault(entry.SourceId);
                    card.Pill = newCount == 1 ? "1 new" : $"{newCount} new";
                    card.Meta = string.IsNullOrWhiteSpace(latest.Number)
                        ? "New chapter " + Relative(latestAt)
                        : "Chapter " + latest.Number + ", " + Relative(latestAt);
                    // The latest chapter number and the user's read-up-to feed the hero's "you are
                    // at … is out" line when this card is picked.
                    card.LatestChapter = latest.Number;
                    card.LastRead = latestAt;
                    var latestProgress = progress.GetValueOrDefault(entry.SourceId);
                    card.ReadUpTo = latestProgress?.ChaptersRead;
                    found.Add((card, latestAt));
                }

                // Newest release first, so the hero's pick from this shelf is the most recently
                // updated title.
                _newCards = [.. found.OrderByDescending(x => x.Latest).Select(x => x.Card)];
                if (_newCards.Count == 0)
                {
                    SetNewStatus("Nothing new on your Reading list in the last two weeks.");
                }
                else
                {
                    NewStatus.Visibility = Visibility.Collapsed;
                    NewEmptyArt.Visibility = Visibility.Collapsed;
                    NewShelf.ItemsSource = _newCards;
                    NewShelf.Visibility = Visibility.Visible;
                    NewCount.Text = _newCards.Count == 1 ? "1 title" : $"{_newCards.Count} titles";
                    LoadCovers(_newCards);
                }
            }

            // Publishes the count of titles with new chapters; an empty shelf reports zero.
            _newChapters.Set(_newCards.Count);
            ShowHero();
        }
        catch (Exception)
        {
            // The hero is still chosen, falling back to whichever card lists are filled, so a
            // network failure here doesn't leave it stale.
            SetNewStatus("Couldn't check for new chapters right now.");
            ShowHero();
        }
    }

    /// <summary>
    /// Swaps the new shelf for a message with its empty-state art, and unbinds the items so old
    /// cards don't linger.
    /// </summary>
    private void SetNewStatus(string text)
    {
        NewStatus.Text = text;
        NewStatus.Visibility = Visibility.Visible;
        NewEmptyArt.Visibility = Visibility.Visible;
        NewShelf.Visibility = Visibility.Collapsed;
        NewShelf.ItemsSource = null;
        NewCount.Text = "on your Reading list";
    }

    /// <summary>
    /// Picks the spotlight: a title with new chapters waiting the way the new
    /// shelf does, otherwise whatever you're reading, otherwise the top of the
    /// charts so the hero never sits empty.
    /// </summary>
    private void ShowHero()
    {
        // The three sources are tried in order: new chapters, then continue reading, then
        // trending.
        MangaCard? pick;

        if (_newCards.Count > 0)
        {
            pick = _newCards[0];
            HeroKicker.Text = "New chapters";
            // For example, "2 new, yesterday".
            HeroWhen.Text = pick.Pill + (pick.LastRead is { } t ? ", " + Relative(t) : string.Empty);
            // With 61 read and chapter "63" as the latest, this reads "You are at chapter 61,
            // chapter 63 is out".
            HeroMeta.Text = pick.ReadUpTo is { } read
                ? "You are at chapter " + FormatNumber(read) + (pick.LatestChapter is { } latest ? ", chapter " + latest + " is out" : string.Empty)
                : pick.LatestChapter is { } newest ? "Chapter " + newest + " is out" : "A new chapter is out";
            // A null or zero read-up-to counts as not started.
            HeroReadButton.Label = pick.ReadUpTo is > 0 ? "Continue reading" : "Start reading";
        }
        else if (_continueCards.Count > 0)
        {
            pick = _continueCards[0];
            HeroKicker.Text = "Continue reading";
            HeroWhen.Text = pick.LastRead is { } t ? "last read " + Relative(t) : string.Empty;
            HeroMeta.Text = pick.Meta ?? string.Empty;
            HeroReadButton.Label = "Continue reading";
        }
        else if (_trendingCards.Count > 0)
        {
            pick = _trendingCards[0];
            HeroKicker.Text = "Trending";
            HeroWhen.Text = "this week on MangaDex";
            HeroMeta.Text = "Top of the charts right now.";
            HeroReadButton.Label = "Start reading";
        }
        else
        {
            // With all three card lists empty, the hero is hidden.
            Hero.Visibility = Visibility.Collapsed;
            return;
        }

        _featured = pick;
        HeroTitle.Text = pick.Title;
        Hero.Visibility = Visibility.Visible;
        // Art loads in the background; the hero text is already set.
        _ = LoadHeroArtAsync(pick);
    }

    private async Task LoadHeroArtAsync(MangaCard card)
    {
        // Without a cover URL, both images are cleared so the previous pick's art doesn't remain
        // behind the new title.
        if (card.CoverUrl is not { } url)
        {
            HeroBackdropBrush.ImageSource = null;
            HeroCover.Source = null;
            return;
        }

        // A blur the size of the banner, and the cover at full card size.
        var backdrop = await ImageCache.GetAsync(url, 64);
        var cover = await ImageCache.GetAsync(url, 320);
        // Both images are awaited in turn, and the hero may have been re-picked during either
        // wait.
        if (!ReferenceEquals(_featured, card))
            return; // the featured pick moved on while this was fetching

        HeroBackdropBrush.ImageSource = backdrop;
        HeroCover.Source = cover;
    }

    /// <summary>
    /// Hero buttons act on whatever card is currently featured; nothing happens before a pick
    /// exists.
    /// </summary>
    private async void HeroRead_Click(object sender, RoutedEventArgs e)
    {
        if (_featured is { } pick)
            await ReadNextAsync(pick);
    }

    private async void HeroOpen_Click(object sender, RoutedEventArgs e)
    {
        if (_featured is { } pick)
            await OpenDetailsAsync(pick);
    }

    private async void HeroCover_Click(object sender, MouseButtonEventArgs e)
    {
        if (_featured is { } pick)
            await OpenDetailsAsync(pick);
    }

    /// <summary>
    /// An emptied box returns to trending at once; any other text restarts the wait.
    /// </summary>
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        _searchDebounce.Stop();
        if (string.IsNullOrWhiteSpace(SearchBox.Text))
            ShowTrending();
        else
            _searchDebounce.Start();
    }

    /// <summary>
    /// Stopping the timer makes it fire once per pause instead of repeating every 350 ms.
    /// </summary>
    private async void OnSearchDebounceTick(object? sender, EventArgs e)
    {
        _searchDebounce.Stop();
        await SearchAsync(SearchBox.Text);
    }

    /// <summary>
    /// Enter searches at once and cancels the pending debounced search, so the same query doesn't
    /// run twice.
    /// </summary>
    private async void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        _searchDebounce.Stop();
        await SearchAsync(SearchBox.Text);
    }

    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        _searchDebounce.Stop();
        await SearchAsync(SearchBox.Text);
    }

    /// <summary>
    /// Emptying the box raises TextChanged, which shows trending again.
    /// </summary>
    private void ClearSearch_Click(object sender, RoutedEventArgs e) => SearchBox.Text = string.Empty;

    /// <summary>
    /// Starts a fresh search: trims the query, resets paging, takes a new generation and shows the
    /// searching state before fetching the first page.
    /// </summary>
    private async Task SearchAsync(string? query)
    {
        query = query?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(query))
        {
            ShowTrending();
            return;
        }

        _activeSearchTitle = query;
        _searchOffset = 0;
        // Captured before any await, so this search can tell later whether it has been overtaken.
        var generation = ++_searchGeneration;

        SectionHeader.Text = "Results";
        SectionSub.Text = $"for “{query}”";
        ClearButton.Visibility = Visibility.Visible;
        LoadMoreButton.Visibility = Visibility.Collapsed;
        ResultsStatus.Text = "Searching…";
        ResultsStatus.Visibility = Visibility.Visible;

        await FetchSearchPageAsync(generation, append: false);
    }

    /// <summary>
    /// The offset is advanced before the fetch. The button stays disabled until the page lands, so
    /// a second click can't skip a page. The current generation is passed, so a search started
    /// meanwhile makes this page discard itself.
    /// </summary>
    private async void LoadMore_Click(object sender, RoutedEventArgs e)
    {
        _searchOffset += SearchPageSize;
        LoadMoreButton.IsEnabled = false;
        await FetchSearchPageAsync(_searchGeneration, append: true);
        LoadMoreButton.IsEnabled = true;
    }

    /// <summary>
    /// Fetches one page at the current offset. A first page replaces the results, while a later
    /// page is added to the end.
    /// </summary>
    private async Task FetchSearchPageAsync(int generation, bool append)
    {
        try
        {
            var manga = await _mangaDex.SearchAsync(_activeSearchTitle, SearchPageSize, _searchOffset);
            // Compared again after each await, because every await is a chance for a newer search
            // to start.
            if (generation != _searchGeneration)
                return; // a newer search started while this one was in flight

            if (!append)
            {
                // The collection is rebound here because ShowTrending may have pointed the strip
                // at the trending list.
                _searchResults.Clear();
                ResultsItems.ItemsSource = _searchResults;
            }

            foreach (var m in manga)
            {
                // Results without a display title show as "(untitled)"; a cover is only fetched
                // when there is a URL.
                var card = new MangaCard(m, m.Attributes?.DisplayTitle ?? "(untitled)", m.CoverThumbnailUrl);
                _searchResults.Add(card);
                if (card.CoverUrl is not null)
                    _ = LoadCoverAsync(card);
            }

            // Badges are re-stamped over the whole collection, so earlier pages stay correct too.
            await ApplyBadgesAsync(_searchResults);
            if (generation != _searchGeneration)
                return;

            if (_searchResults.Count == 0)
            {
                ResultsStatus.Text = $"No results for “{_activeSearchTitle}”.";
                ResultsStatus.Visibility = Visibility.Visible;
            }
            else
            {
                ResultsStatus.Visibility = Visibility.Collapsed;
            }

            // A full page suggests there's more to fetch, unless the next offset
            // would go past what the API will serve.
            var hasMore = manga.Count == SearchPageSize
                && _searchOffset + SearchPageSize < MaxOffset;
            // A short page, or the offset limit, hides Load more; for example, 40 results at
            // offset 0 show it, while 25 results hide it.
            LoadMoreButton.Visibility = hasMore ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception)
        {
            if (generation != _searchGeneration)
                return; // stale result of a superseded search
            // The failed page is asked for again by the next Load more.
            if (append)
                _searchOffset -= SearchPageSize;
            // The status is shown while the results already on screen stay in place.
            ResultsStatus.Text = "Search failed. Check your connection.";
            ResultsStatus.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// The card behind the element that was clicked.
    /// </summary>
    private static MangaCard? CardOf(object sender)
        => (sender as FrameworkElement)?.DataContext as MangaCard;

    /// <summary>
    /// Buttons inside the card templates reach their card through DataContext, via CardOf.
    /// </summary>
    private async void Card_Click(object sender, RoutedEventArgs e)
    {
        if (CardOf(sender) is { } card)
            await OpenDetailsAsync(card);
    }

    /// <summary>Open the title's reader at the first chapter not yet read.</summary>
    private async void Card_Read(object sender, RoutedEventArgs e)
    {
        if (CardOf(sender) is { } card)
            await ReadNextAsync(card);
    }

    /// <summary>
    /// The quick add in a card's corner: puts the title on Planned, or opens
    /// its details when it's already on a list.
    /// </summary>
    private async void Card_AddToList(object sender, RoutedEventArgs e)
    {
        // Clicks from elements without a card behind them are ignored.
        if (CardOf(sender) is not { } card)
            return;

        if (card.InList)
        {
            await OpenDetailsAsync(card);
            return;
        }

        try
        {
            var lists = await _listStore.GetListsAsync();
            // Only the default manga list named "Planned" takes quick adds; without it, the click
            // does nothing.
            var planned = lists.FirstOrDefault(l => l.Kind == MediaKind.Manga && l.IsDefault && l.Name == "Planned");
            if (planned is null)
                return;

            await _listStore.AddEntryAsync(
                planned.Id, MediaSource.MangaDex, card.Id, card.Title, card.CoverFileName);
            // The badge is set on the card directly, so it updates without reloading the lists.
            card.ListName = "Planned";
        }
        catch (Exception)
        {
            // Badge stays off if the write failed.
        }
    }

    /// <summary>
    /// Loads the title's chapter list and opens the reader at the one after
    /// the last chapter you read.
    /// </summary>
    private async Task ReadNextAsync(MangaCard card)
    {
        // Fetches the title's chapter list and the stored progress, builds the reader's chapter
        // list, and finds where to start.
        double readUpTo;
        IReadOnlyList<CachedChapter> chapters;
        try
        {
            chapters = await _mangaDex.GetChaptersAsync(card.Id, card.Title);
            var progress = await _progressStore.GetAsync(MediaSource.MangaDex, card.Id);
            // Missing progress counts as nothing read, which starts from the beginning.
            readUpTo = progress?.ChaptersRead ?? 0;
        }
        catch (Exception)
        {
            // Any failure in either fetch falls back to the details page.
            await OpenDetailsAsync(card);
            return;
        }

        // Readable chapters, ordered by their number; unnumbered ones go last.
        var readable = chapters
            .Where(c => c.IsAvailable && c.ExternalUrl is null && !string.IsNullOrEmpty(c.SourceChapterId))
            .Select(c => (Chapter: c, Number: ParseNumber(c.Number)))
            .OrderBy(x => x.Number ?? double.MaxValue)
            .ToList();

        // The first numbered chapter past the progress: with chapters 1, 2, 3, 3.5 and 2 read,
        // this is index 2, which is chapter 3. Unnumbered chapters never match, because their
        // number is null.
        var start = readable.FindIndex(x => x.Number is { } n && n > readUpTo);
        // With nothing read and no numbered chapter above zero (for example, only a oneshot or a
        // chapter 0), reading starts at the first readable entry.
        if (start < 0 && readUpTo <= 0 && readable.Count > 0)
            start = 0;
        // Reached when every numbered chapter has been read, or when nothing is readable.
        if (start < 0)
        {
            // Nothing left to read here; let details decide what to do.
            await OpenDetailsAsync(card);
            return;
        }

        // Every readable chapter goes to the reader, read ones included, and start marks where it
        // opens.
        var items = readable
            .Select(x => new ReaderChapter(
                new ChapterRef(SourceKeys.MangaDex, x.Chapter.SourceChapterId!),
                string.IsNullOrWhiteSpace(x.Chapter.Number) ? "Oneshot" : $"Ch. {x.Chapter.Number}",
                x.Number))
            .ToList();
        // The reader gets its chapters and start index first; only then does navigation show it.
        _readerPage.Open(card.Id, items, start);
        NavigationHelper.FindNavigationView(this)?.Navigate(typeof(MangaReaderPage));
    }

    private void AdvancedSearch_Click(object sender, RoutedEventArgs e)
        => NavigationHelper.FindNavigationView(this)?.Navigate(typeof(AdvancedSearchPage));

    /// <summary>
    /// Resolves a card to its API record if needed, hands it to the details
    /// page, and navigates there.
    /// </summary>
    private async Task OpenDetailsAsync(MangaCard card)
    {
        // A card with no API record behind it is looked up by id. The record is stored on the
        // card, so later opens skip the lookup.
        var manga = card.Source;
        if (manga is null)
        {
            try
            {
                manga = await _mangaDex.GetMangaAsync(card.Id);
            }
            catch (Exception)
            {
                return; // nothing useful to show without the record
            }
            if (manga is null)
                return;
            card.Source = manga;
        }

        // The record and this page's type go to the details page before navigating to it.
        _detailsPage.SetManga(manga, typeof(MangaPage));
        NavigationHelper.FindNavigationView(this)?.Navigate(typeof(MangaDetailsPage));
    }

    /// <summary>
    /// Cards built from API records keep the record, so opening their details needs no extra fetch.
    /// </summary>
    private static List<MangaCard> ToCards(IEnumerable<Manga> manga) =>
        [.. manga.Select(m => new MangaCard(m, m.Attributes?.DisplayTitle ?? "(untitled)", m.CoverThumbnailUrl))];

    /// <summary>
    /// Cards with no URL, or with a cover already loaded, are skipped, so revisits don't fetch
    /// again.
    /// </summary>
    private static void LoadCovers(IEnumerable<MangaCard> cards)
    {
        foreach (var card in cards.Where(c => c.CoverUrl is not null && c.Cover is null))
            _ = LoadCoverAsync(card);
    }

    private static async Task LoadCoverAsync(MangaCard card)
    {
        // The thumbnail is requested at 150; a null result leaves the card's current cover as it
        // is.
        var image = await ImageCache.GetAsync(card.CoverUrl!, 150);
        if (image is not null)
            card.Cover = image;
    }

    /// <summary>A placeholder standing in for a title's tile and two lines.</summary>
    private static UIElement MakeSkeleton()
    {
        // Three blocks: the tile, then a longer bar and a shorter bar standing in for two text
        // lines.
        var panel = new StackPanel { Margin = new Thickness(0, 0, 14, 22) };
        panel.Children.Add(new Controls.SkeletonBlock());
        panel.Children.Add(new Controls.SkeletonBlock
        {
            Height = 12,
            Width = 122,
            Radius = 4,
            Margin = new Thickness(0, 10, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left
        });
        panel.Children.Add(new Controls.SkeletonBlock
        {
            Height = 10,
            Width = 70,
            Radius = 4,
            Margin = new Thickness(0, 7, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left
        });
        return panel;
    }

    /// <summary>"Chapter 62 of 199", or just the chapter when the total is unknown.</summary>
    private static string ProgressText(TitleProgress progress)
    {
        // Progress with 62 read and 199 in total gives "Chapter 62 of 199"; a null read count
        // shows as "Chapter 0".
        var read = FormatNumber(progress.ChaptersRead ?? 0);
        return progress.TotalChapters is > 0 and var total
            ? $"Chapter {read} of {total}"
            : $"Chapter {read}";
    }

    /// <summary>
    /// 62.0 gives "62" and 10.5 gives "10.5"; the invariant culture keeps a dot as the decimal
    /// mark.
    /// </summary>
    private static string FormatNumber(double value)
        => value % 1 == 0
            ? ((long)value).ToString(CultureInfo.InvariantCulture)
            : value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// "10.5" parses to 10.5, while null, empty or non-numeric text gives null, which sorts such
    /// chapters last in ReadNextAsync.
    /// </summary>
    private static double? ParseNumber(string? value)
        => double.TryParse(value, NumberStyles.Float,
            CultureInfo.InvariantCulture, out var n) ? n : null;

    /// <summary>
    /// 50 hours gives "2 days ago", 30 hours gives "yesterday", 5 hours gives "5 hours ago", and 59
    /// minutes gives "just now"; a time in the future also gives "just now".
    /// </summary>
    private static string Relative(DateTimeOffset time)
    {
        var age = DateTimeOffset.UtcNow - time;
        if (age.TotalDays >= 2)
            return $"{(int)age.TotalDays} days ago";
        if (age.TotalDays >= 1)
            return "yesterday";
        if (age.TotalHours >= 1)
        {
            var hours = (int)age.TotalHours;
            return hours == 1 ? "1 hour ago" : $"{hours} hours ago";
        }
        return "just now";
    }
}

/// <summary>
/// A bindable row for choosing lists. A list the title is already on starts checked, is disabled so
/// it can't be unticked, and shows an added mark after its name.
/// </summary>
public sealed class ListChoice : System.ComponentModel.INotifyPropertyChanged
{
    private bool _isChecked;

    public ListChoice(UserList list, bool alreadyAdded)
    {
        List = list;
        AlreadyAdded = alreadyAdded;
        _isChecked = alreadyAdded;
    }
    public UserList List { get; }
    public bool AlreadyAdded { get; }
    public bool IsEnabled => !AlreadyAdded;
    public string Display => AlreadyAdded ? List.Name + "   ✓ added" : List.Name;
    /// <summary>
    /// Raises a change on every set, including when the value is unchanged.
    /// </summary>
    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            _isChecked = value;
            PropertyChanged?.Invoke(
                this,
                new System.ComponentModel.PropertyChangedEventArgs(nameof(IsChecked)));
        }
    }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}
/// <summary>
/// A bindable chapter row that derives its label, number and date text from a cached chapter, takes
/// its brushes from application resources, and tracks read, selection and download state with
/// change notifications.
/// </summary>
public sealed class ChapterRow : System.ComponentModel.INotifyPropertyChanged
{
    private bool _isRead;
    private bool _isSelectable;
    private bool _isSelected;
    private bool _isDownloaded;
    private string _downloadText = string.Empty;
    /// <summary>
    /// Defaults to MangaDex; the constructor for another source's chapter overwrites it.
    /// </summary>
    public string SourceKey { get; } = SourceKeys.MangaDex;

    /// <summary>
    /// WhenText is a local date with an abbreviated month for available chapters ("" when undated),
    /// "External" for unavailable chapters with an external URL, and "Unavailable" otherwise.
    /// </summary>
    public ChapterRow(CachedChapter chapter)
    {
        Chapter = chapter;
        Number = TryParseNumber(chapter.Number);
        Label = BuildLabel(chapter);
        WhenText = chapter.IsAvailable
            ? chapter.PublishedAt is { } date ? date.LocalDateTime.ToString("MMM d, yyyy") : string.Empty
            : chapter.ExternalUrl is null ? "Unavailable" : "External";
    }

    /// <summary>
    /// A chapter another source fills in: read and downloaded through that source, and badged
    /// with its name.
    /// </summary>
    public ChapterRow(SourceChapter chapter, string sourceName)
        : this(new CachedChapter
        {
            SourceChapterId = chapter.SourceChapterId,
            Number = chapter.Number?.ToString(CultureInfo.InvariantCulture) ?? chapter.NumberText,
            Title = chapter.Title,
            PublishedAt = chapter.PublishedAt,
            FetchedAt = chapter.FetchedAt,
        })
    {
        // The source's numeric value replaces the number parsed from text, because that text may
        // come from NumberText when Number is null.
        Number = chapter.Number;
        SourceKey = chapter.SourceKey;
        Url = chapter.Url;
        SourceBadge = sourceName;
    }

    public CachedChapter Chapter { get; }
    public double? Number { get; }
    public string Label { get; }
    public string WhenText { get; }
    /// <summary>
    /// A chapter without a number shows a dash.
    /// </summary>
    public string NumberText => string.IsNullOrWhiteSpace(Chapter.Number) ? "—" : Chapter.Number!;
    /// <summary>
    /// The chapter title if present; otherwise "Chapter 12", or "Oneshot" when there is no number
    /// either.
    /// </summary>
    public string TitleText => string.IsNullOrWhiteSpace(Chapter.Title)
        ? string.IsNullOrWhiteSpace(Chapter.Number) ? "Oneshot" : $"Chapter {Chapter.Number}"
        : Chapter.Title!;
    public string? SourceBadge { get; }
    public bool HasSourceBadge => SourceBadge is not null;
    public string? Url { get; }

    /// <summary>
    /// Both brushes depend on IsRead, so a change is raised for each; an unchanged value raises
    /// nothing.
    /// </summary>
    public bool IsRead
    {
        get => _isRead;
        set
        {
            if (_isRead == value)
                return;
            _isRead = value;
            Raise(nameof(IsRead));
            Raise(nameof(LabelBrush));
            Raise(nameof(MutedBrush));
        }
    }

    /// <summary>
    /// Availability and read state pick one of four brushes.
    /// </summary>
    public Brush LabelBrush => Chapter.IsAvailable
        ? IsRead ? AvailableRead : AvailableUnread
        : IsRead ? GoneRead : GoneUnread;

    public Brush MutedBrush => IsRead ? ReadMuted : UnreadMuted;

    /// <summary>
    /// These brushes are looked up in Application.Current.Resources once, when the type is first
    /// used; replacing those resource entries later doesn't reach these fields.
    /// </summary>
    private static readonly Brush AvailableUnread =
        Token("Brush.Chapter.Unread");

    private static readonly Brush AvailableRead =
        Token("Brush.Chapter.Read");

    private static readonly Brush GoneUnread =
        Token("Brush.Chapter.Gone");

    private static readonly Brush GoneRead =
        Token("Brush.Chapter.GoneRead");

    private static readonly Brush ReadMuted =
        Token("Brush.Chapter.MetaRead");

    private static readonly Brush UnreadMuted =
        Token("Brush.Chapter.Meta");

    /// <summary>
    /// Needs an available chapter with a source chapter id.
    /// </summary>
    public bool CanDownload => Chapter.IsAvailable
        && !string.IsNullOrEmpty(Chapter.SourceChapterId);
    /// <summary>
    /// Like the other state setters below, this raises a change only when the value actually
    /// changes.
    /// </summary>
    public bool IsSelectable
    {
        get => _isSelectable;
        set
        {
            if (_isSelectable != value)
            {
                _isSelectable = value;
                Raise(nameof(IsSelectable));
            }
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected != value)
            {
                _isSelected = value;
                Raise(nameof(IsSelected));
            }
        }
    }

    public bool IsDownloaded
    {
        get => _isDownloaded;
        set
        {
            if (_isDownloaded != value)
            {
                _isDownloaded = value;
                Raise(nameof(IsDownloaded));
            }
        }
    }

    public string DownloadText
    {
        get => _downloadText;
        set
        {
            if (_downloadText != value)
            {
                _downloadText = value;
                Raise(nameof(DownloadText));
            }
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private void Raise(string property)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(property));

    /// <summary>
    /// For example, "Ch. 12   ·   The Return", or just "Oneshot" for an unnumbered chapter without
    /// a title.
    /// </summary>
    private static string BuildLabel(CachedChapter chapter)
    {
        var number = string.IsNullOrWhiteSpace(chapter.Number) ? "Oneshot" : $"Ch. {chapter.Number}";
        return string.IsNullOrWhiteSpace(chapter.Title) ? number : $"{number}   ·   {chapter.Title}";
    }

    private static Brush Token(string key)
        => (Brush)Application.Current.Resources[key];

    /// <summary>
    /// NumberStyles.Any is broader than the Float style that MangaPage uses; with the invariant
    /// culture, "1,000" parses to 1000.
    /// </summary>
    private static double? TryParseNumber(string? value)
        => double.TryParse(
            value,
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out var number)
            ? number
            : null;
}
