/*
 * Builds a MangaDex manga search from this page's controls, runs it through the cached service and
 * shows the results as cards with covers and list badges. SearchAsync turns the controls into a
 * fresh MangaQuery held in _activeQuery, and FetchPageAsync fetches one page of it, either
 * replacing or appending to the bound collection; Load More advances the offset of that same
 * query. A new search replaces _activeQuery and a content-rating change clears it, so
 * FetchPageAsync compares its captured query after each await and drops stale pages. Tag chips are
 * built once from the fetched tag list and keep their tri-state in each button's Tag, which
 * BuildQuery reads back.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Sordle.Api;
using Sordle.Api.MangaDex;
using Sordle.Core.Lists;
using Sordle.Core.Models;
using Sordle.Media;

namespace Sordle.Views.Pages;

/// <summary>
/// Cherry-picks MangaDex's search parameters into one screen: title search, result sorting,
/// include/exclude genre & theme tags, status, demographic and year filters.
/// </summary>
public partial class AdvancedSearchPage : Page
{
    /// <summary>
    /// Results per request and the step Load More adds to the offset; only a full page of this size
    /// can show the Load More button.
    /// </summary>
    private const int PageSize = 40;
    /// <summary>
    /// Load More stays hidden once offset plus one page would reach this cap; e.g. offset 9960 plus
    /// 40 gives 10000, which is not below it, so no button.
    /// </summary>
    private const int MaxOffset = 10000;

    private readonly CachedMangaDexService _mangaDex;
    private readonly MangaDetailsPage _detailsPage;
    private readonly IListStore _listStore;
    private readonly ContentRatings _ratings;
    /// <summary>
    /// Bound to ResultsItems in the constructor, so adding or clearing cards updates the view
    /// directly.
    /// </summary>
    private readonly ObservableCollection<MangaCard> _results = new();
    /// <summary>
    /// The query whose pages are on screen; null before any search and after a ratings change, and
    /// while null both Load More and FetchPageAsync do nothing.
    /// </summary>
    private MangaQuery? _activeQuery;

    public AdvancedSearchPage(
        CachedMangaDexService mangaDex,
        MangaDetailsPage detailsPage,
        IListStore listStore,
        ContentRatings ratings)
    {
        _mangaDex = mangaDex;
        _detailsPage = detailsPage;
        _listStore = listStore;
        _ratings = ratings;

        InitializeComponent();
        ResultsItems.ItemsSource = _results;
        Loaded += OnLoaded;
        ratings.Changed += (_, _) =>
        {
            // The page persists across visits; a mode change clears stale results.
            _results.Clear();
            _activeQuery = null;
            LoadMoreButton.Visibility = Visibility.Collapsed;
            ResultsStatus.Text = "Set your filters and press Search.";
        };
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // These two steps run on every load, not just the first, so rating locks and list badges
        // follow changes made while the page was away.
        await ApplyRatingLocksAsync();
        await ApplyBadgesAsync();

        if (_tagsLoaded)
        {
            return;
        }

        // Set before the fetch, so a later load, even after a failed fetch, never builds the chips
        // a second time.
        _tagsLoaded = true;
        try
        {
            var tags = await _mangaDex.GetTagsAsync();
            BuildTagToggles(GenrePanel, tags, "genre");
            BuildTagToggles(ThemePanel, tags, "theme");
        }
        catch
        {
            // Filters still work without tag chips; ignore a failed tag fetch.
        }
    }

    private bool _tagsLoaded;

    private void BuildTagToggles(Panel panel, IEnumerable<Api.MangaDex.Models.Tag> tags, string group)
    {
        // FindResource throws if no TagToggle style is reachable from this page.
        var style = (Style)FindResource("TagToggle");
        // Only tags whose group matches case-insensitively become chips, ordered by display name;
        // a tag with no attributes has a null group and never matches.
        foreach (var tag in tags
                     .Where(t => string.Equals(t.Attributes?.Group, group, StringComparison.OrdinalIgnoreCase))
                     .OrderBy(t => t.Attributes?.DisplayName))
        {
            var button = new Button
            {
                Style = style,
                Content = tag.Attributes?.DisplayName,
                Tag = new TagFilter(tag.Id),
            };
            button.Click += TagToggle_Click;
            ApplyTagState(button, TagState.None);
            panel.Children.Add(button);
        }
    }

    /// <summary>Cycles a tag chip none → include → exclude → none.</summary>
    private void TagToggle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not TagFilter filter) return;

        filter.State = filter.State switch
        {
            TagState.None => TagState.Include,
            TagState.Include => TagState.Exclude,
            _ => TagState.None,
        };
        ApplyTagState(button, filter.State);
    }

    private static void ApplyTagState(Button button, TagState state)
    {
        // Each state picks a resource prefix, and the three brushes are looked up by suffix, e.g.
        // Brush.Tag.Include.Fill for an included chip.
        var prefix = state switch
        {
            TagState.Include => "Brush.Tag.Include",
            TagState.Exclude => "Brush.Tag.Exclude",
            _ => "Brush.Tag.Off",
        };
        button.Background = (Brush)Application.Current.Resources[prefix + ".Fill"];
        button.BorderBrush = (Brush)Application.Current.Resources[prefix + ".Stroke"];
        button.Foreground = (Brush)Application.Current.Resources[prefix + ".Text"];
    }

    /// <summary>
    /// Disables and unchecks the rating chips that the current content mode does not allow.
    /// </summary>
    private async Task ApplyRatingLocksAsync()
    {
        var allowed = await _ratings.GetAllowedAsync();
        var anyLocked = false;
        foreach (var (box, rating) in new[]
                 {
                     (CrSafe, ContentRatings.Safe), (CrSuggestive, ContentRatings.Suggestive),
                     (CrErotica, ContentRatings.Erotica), (CrPorn, ContentRatings.Pornographic)
                 })
        {
            // A rating missing from the allowed set is disabled and unchecked, so BuildQuery
            // cannot send it; unlocked boxes keep whatever check state they had.
            var locked = !allowed.Contains(rating);
            box.IsEnabled = !locked;
            if (locked)
            {
                box.IsChecked = false;
                anyLocked = true;
            }
        }

        RatingLockHint.Visibility = anyLocked ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // The key handler does not await; fetch failures are caught in FetchPageAsync and
            // shown in ResultsStatus.
            _ = SearchAsync();
        }
    }

    private async void Search_Click(object sender, RoutedEventArgs e) =>
        await SearchAsync();

    private async Task SearchAsync()
    {
        // A new query object each time, so any fetch still running for the old one sees the
        // mismatch and discards its page.
        _activeQuery = BuildQuery();
        _activeQuery.Offset = 0;
        _activeQuery.Limit = PageSize;
        LoadMoreButton.Visibility = Visibility.Collapsed;
        ResultsStatus.Text = "Searching…";
        ResultsStatus.Visibility = Visibility.Visible;

        await FetchPageAsync(append: false);
    }

    private async void LoadMore_Click(object sender, RoutedEventArgs e)
    {
        if (_activeQuery == null)
        {
            return;
        }

        // The offset moves ahead before the fetch; a failed page moves it back, so the next press
        // asks for the same page again.
        _activeQuery.Offset += PageSize;
        // Disabled during the fetch so repeated presses cannot advance the offset twice for one
        // page.
        LoadMoreButton.IsEnabled = false;
        await FetchPageAsync(append: true);
        LoadMoreButton.IsEnabled = true;
    }

    /// <summary>Marks results already in a tracking list with the list's name.</summary>
    private async Task ApplyBadgesAsync()
    {
        try
        {
            var tracked = await _listStore.GetTrackedTitlesAsync(MediaKind.Manga);
            foreach (var card in _results)
            {
                // Cards not in any list get null, which clears a badge left from an earlier
                // refresh.
                card.ListName = tracked.TryGetValue(card.Id, out var name) ? name : null;
            }
        }
        catch (Exception)
        {
        }
    }

    private async Task FetchPageAsync(bool append)
    {
        if (_activeQuery == null)
        {
            return;
        }

        // A newer search (or a ratings change) replaces _activeQuery; this page then belongs to
        // no search on screen and is dropped.
        var query = _activeQuery;
        try
        {
            var results = await _mangaDex.AdvancedSearchAsync(query);
            if (query != _activeQuery)
            {
                return;
            }
            // A first page replaces the old cards only after a successful fetch, so a failed
            // search leaves the previous results visible; Load More pages are added after them.
            if (!append)
            {
                _results.Clear();
            }

            foreach (var manga in results)
            {
                var card = new MangaCard(
                    manga,
                    manga.Attributes?.DisplayTitle ?? "(untitled)",
                    manga.CoverThumbnailUrl);
                _results.Add(card);
                // Covers load in the background and set card.Cover when they arrive; cards without
                // a URL are never loaded.
                if (card.CoverUrl != null) _ = LoadCoverAsync(card);
            }

            // Badges are reapplied to every card, old and new; since this await can let another
            // search start, the staleness check is repeated before touching the status.
            await ApplyBadgesAsync();
            if (query != _activeQuery)
            {
                return;
            }

            ResultsStatus.Text = _results.Count == 0
                ? "No results — try loosening the filters."
                : $"{_results.Count} results loaded";
            ResultsStatus.Visibility = Visibility.Visible;

            // A short page means the results have ended; e.g. at offset 80 a full 40-item page
            // shows the button because 120 is below 10000.
            var more = results.Count == PageSize && query.Offset + PageSize < MaxOffset;
            LoadMoreButton.Visibility = more ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception)
        {
            if (query != _activeQuery)
            {
                return;
            }

            if (append)
            {
                // A failed first page needs no undo, since SearchAsync always starts at offset 0.
                query.Offset -= PageSize;
            }

            ResultsStatus.Text = "Search failed — check your connection or filters.";
            ResultsStatus.Visibility = Visibility.Visible;
        }
    }

    private MangaQuery BuildQuery()
    {
        var query = new MangaQuery
        {
            Title = SearchBox.Text?.Trim(),
            Limit = PageSize,
        };
        query.Includes.Add("cover_art");

        var (sortField, sortDesc) = ParseSort();
        // The relevance fallback only applies when the title is empty or whitespace; any search
        // text keeps the chosen sort.
        if (sortField == "relevance" && string.IsNullOrWhiteSpace(query.Title))
        {
            // No search text, so relevance has nothing to rank; show recently updated instead.
            sortField = "latestUploadedChapter";
            sortDesc = true;
        }
        query.OrderField = sortField;
        query.OrderDescending = sortDesc;

        // Rating boxes locked by ApplyRatingLocksAsync are already unchecked, so only allowed
        // ratings can be added here.
        AddIfChecked(query.ContentRatings, CrSafe, ContentRatings.Safe);
        AddIfChecked(query.ContentRatings, CrSuggestive, ContentRatings.Suggestive);
        AddIfChecked(query.ContentRatings, CrErotica, ContentRatings.Erotica);
        AddIfChecked(query.ContentRatings, CrPorn, ContentRatings.Pornographic);

        AddIfChecked(query.Statuses, StOngoing, "ongoing");
        AddIfChecked(query.Statuses, StCompleted, "completed");
        AddIfChecked(query.Statuses, StHiatus, "hiatus");
        AddIfChecked(query.Statuses, StCancelled, "cancelled");

        AddIfChecked(query.Demographics, DemoShounen, "shounen");
        AddIfChecked(query.Demographics, DemoShoujo, "shoujo");
        AddIfChecked(query.Demographics, DemoJosei, "josei");
        AddIfChecked(query.Demographics, DemoSeinen, "seinen");

        // Empty, non-numeric, zero or negative year text leaves Year unset rather than failing the
        // search.
        if (int.TryParse(YearBox.Text, out var year) && year > 0)
        {
            query.Year = year;
        }

        CollectTagFilters(GenrePanel, query);
        CollectTagFilters(ThemePanel, query);
        // Only an item whose tag is exactly "and" selects And; any other item, or no selection,
        // gives Or.
        query.IncludedTagsMode = ((TagModeBox.SelectedItem as ComboBoxItem)?.Tag as string) == "and"
            ? TagsMode.And
            : TagsMode.Or;

        return query;
    }

    /// <summary>A filter-panel chip: a tri-state genre/theme filter (tag UUID).</summary>
    private sealed class TagFilter(string id)
    {
        public string Id { get; } = id;
        public TagState State { get; set; }
    }

    private enum TagState { None, Include, Exclude }

    /// <summary>
    /// Walks a tag panel, routing each chip by its tri-state into the query's
    /// included (positive) or excluded (negative) tag lists.
    /// </summary>
    private static void CollectTagFilters(Panel panel, MangaQuery query)
    {
        foreach (var child in panel.Children)
        {
            // Other children of the panel, or buttons without a TagFilter, are skipped.
            if (child is not Button { Tag: TagFilter filter }) continue;

            // A chip in the None state adds nothing to either list.
            if (filter.State == TagState.Include)
                query.IncludedTagIds.Add(filter.Id);
            else if (filter.State == TagState.Exclude)
                query.ExcludedTagIds.Add(filter.Id);
        }
    }

    /// <summary>Resolves the sort dropdown into a MangaDex field plus direction.</summary>
    private (string Field, bool Descending) ParseSort()
    {
        // Items carry tags of the form field:direction; with no selection or no string tag this
        // falls back to relevance descending.
        var tag = (SortBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "relevance:desc";
        var parts = tag.Split(':');
        // Only an explicit "asc" gives ascending; e.g. "x:asc" yields (x, false), while "x" alone
        // or "x:desc" yields (x, true).
        return (parts[0], parts.Length < 2 || parts[1] != "asc");
    }

    private static void AddIfChecked(List<string> target, CheckBox box, string value)
    {
        if (box.IsChecked == true)
        {
            target.Add(value);
        }
    }

    private static async Task LoadCoverAsync(MangaCard card)
    {
        // The URL and 150 go to the image cache; a null result leaves the card without a cover.
        var image = await ImageCache.GetAsync(card.CoverUrl, 150);
        if (image != null)
        {
            card.Cover = image;
        }
    }

    private void Card_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not MangaCard card ||
            card.Source == null)
        {
            return;
        }

        // The shared details page instance is filled with the manga and this page's type before
        // navigating to it.
        _detailsPage.SetManga(card.Source, typeof(AdvancedSearchPage));
        NavigationHelper.FindNavigationView(this)?.Navigate(typeof(MangaDetailsPage));
    }

    /// <summary>
    /// If no NavigationView is found above this page, nothing happens.
    /// </summary>
    private void Back_Click(object sender, RoutedEventArgs e) =>
        NavigationHelper.FindNavigationView(this)?.Navigate(typeof(MangaPage));
}
