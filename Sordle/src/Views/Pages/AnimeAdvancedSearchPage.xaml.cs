/*
 * Turns the page's text box, sort box, checkboxes, year box and genre chips into an AniList
 * filter, then fetches pages of matching anime into an observable collection bound to the results
 * grid. _activeFilter is the shared state: a search replaces it, Load More advances its page
 * number, and a rating change clears it. After each await, a fetch checks that its filter is still
 * the active one, so a late response from an older search is dropped. Genre chips are requested on
 * the first load only, while list badges are reapplied on every load and after every fetched page.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Sordle.Api;
using Sordle.Api.AniList;
using Sordle.Api.AniList.Models;
using Sordle.Core.Lists;
using Sordle.Core.Models;
using Sordle.Media;
using Sordle.Views.Controls;
using Wpf.Ui.Controls;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using WpfApp = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using Page = System.Windows.Controls.Page;

namespace Sordle.Views.Pages;

/// <summary>
/// Advanced search for anime — format, status, year and genre filters plus a
/// grid of results from the AniList search.
/// </summary>
public partial class AnimeAdvancedSearchPage : Page
{
    /// <summary>
    /// Used both as the per-page request size and as the test for more results: a page of exactly
    /// 40 items shows Load More, and 39 or fewer hides it.
    /// </summary>
    private const int PageSize = 40;

    private readonly CachedAniListService _aniList;
    private readonly AnimeDetailsPage _detailsPage;
    private readonly IListStore _listStore;
    private readonly ObservableCollection<AnimeCard> _results = new();
    /// <summary>
    /// Null until the first search and again after a rating change; Load More does nothing while it
    /// is null.
    /// </summary>
    private AniListMediaFilter? _activeFilter;
    /// <summary>
    /// Set before the genre request, so chips are requested only once even when the page is shown
    /// again, whether or not that request succeeds.
    /// </summary>
    private bool _genresLoaded;

    /// <summary>Tri-state of a genre filter chip.</summary>
    private enum TagState { None, Include, Exclude }

    /// <summary>A genre/tag chip and its current tri-state.</summary>
    private sealed class TagFilter
    {
        /// <summary>
        /// The chip's button.Tag holds this object, so BuildFilter reads chip states straight from
        /// GenrePanel without a separate list.
        /// </summary>
        public TagFilter(string value) => Value = value;
        public string Value { get; }
        public TagState State { get; set; }
    }

    public AnimeAdvancedSearchPage(CachedAniListService aniList, AnimeDetailsPage detailsPage,
        IListStore listStore, ContentRatings ratings)
    {
        _aniList = aniList;
        _detailsPage = detailsPage;
        _listStore = listStore;
        InitializeComponent();
        ResultsItems.ItemsSource = _results;
        // Re-apply list badges each time the page is shown so tracked anime
        // keep their overlay.
        Loaded += OnLoaded;
        // A rating-preference switch drops the now-stale results and filters.
        ratings.Changed += (_, _) =>
        {
            _results.Clear();
            _activeFilter = null;
            LoadMoreButton.Visibility = Visibility.Collapsed;
            ResultsStatus.Text = "Set your filters and press Search.";
        };
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await ApplyBadgesAsync();
        if (_genresLoaded) return;
        _genresLoaded = true;
        try
        {
            var genres = await _aniList.GetGenresAsync();
            var style = (Style)FindResource("TagToggle");
            // Genres are added in alphabetical order using the default string comparison.
            foreach (var genre in genres.OrderBy(g => g))
            {
                var button = new WpfButton { Style = style, Content = genre, Tag = new TagFilter(genre) };
                button.Click += TagToggle_Click;
                ApplyTagState(button, TagState.None);
                GenrePanel.Children.Add(button);
            }
        }
        catch
        {
            // Genre list is a convenience — leave the panel empty on failure.
        }
    }

    /// <summary>Cycles a tag chip: off → include → exclude → off.</summary>
    private void TagToggle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not WpfButton button || button.Tag is not TagFilter tag) return;
        // Trace: None becomes Include, Include becomes Exclude, and Exclude returns to None.
        tag.State = tag.State == TagState.None ? TagState.Include
            : tag.State == TagState.Include ? TagState.Exclude
            : TagState.None;
        ApplyTagState(button, tag.State);
    }

    /// <summary>Accent treatment per state — accent-family tokens, no generic colors.</summary>
    private static void ApplyTagState(WpfButton button, TagState state)
    {
        var token = state switch
        {
            TagState.Include => "Brush.Tag.Include",
            TagState.Exclude => "Brush.Tag.Exclude",
            _ => "Brush.Tag.Off",
        };
        // Resource keys are built by suffix, so an Include chip reads "Brush.Tag.Include.Fill",
        // ".Stroke" and ".Text".
        button.Background = (Brush)WpfApp.Current.Resources[token + ".Fill"]!;
        button.BorderBrush = (Brush)WpfApp.Current.Resources[token + ".Stroke"]!;
        button.Foreground = (Brush)WpfApp.Current.Resources[token + ".Text"]!;
    }

    private void SearchBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // The task is discarded; FetchPageAsync catches fetch errors itself and shows them in
        // ResultsStatus.
        if (e.Key == System.Windows.Input.Key.Enter) _ = SearchAsync();
    }

    private async void Search_Click(object sender, RoutedEventArgs e) => await SearchAsync();

    private async Task SearchAsync()
    {
        _activeFilter = BuildFilter();
        // A new search always starts at page 1. Old cards stay visible until the response arrives,
        // because FetchPageAsync clears them only then.
        _activeFilter.Page = 1;
        LoadMoreButton.Visibility = Visibility.Collapsed;
        ResultsStatus.Text = "Searching…";
        ResultsStatus.Visibility = Visibility.Visible;
        await FetchPageAsync(append: false);
    }

    private async void LoadMore_Click(object sender, RoutedEventArgs e)
    {
        if (_activeFilter is null) return;
        // The page number is raised before the fetch; a failed append lowers it again.
        _activeFilter.Page++;
        LoadMoreButton.IsEnabled = false;
        await FetchPageAsync(append: true);
        // The button is re-enabled even when the fetch fails, because FetchPageAsync swallows the
        // exception; it also moves the page number back, so the next click asks for that page again.
        LoadMoreButton.IsEnabled = true;
    }

    private async Task ApplyBadgesAsync()
    {
        try
        {
            var tracked = await _listStore.GetTrackedTitlesAsync(MediaKind.Anime);
            foreach (var card in _results)
                card.ListName = tracked.TryGetValue(card.Id, out var name) ? name : null;
        }
        catch (Exception) { }
    }

    private async Task FetchPageAsync(bool append)
    {
        if (_activeFilter is null) return;
        // A newer search (or a ratings change) replaces _activeFilter; this page is then dropped.
        var filter = _activeFilter;
        try
        {
            var media = await _aniList.AdvancedSearchAsync(filter);
            // This is a reference comparison: a search started during the await has assigned a new
            // filter object, so this response is discarded.
            if (filter != _activeFilter) return;
            if (!append) _results.Clear();
            foreach (var m in media)
            {
                var card = new AnimeCard(m, m.DisplayTitle, m.CoverUrl);
                _results.Add(card);
                // Covers load without being awaited; each card gets its image whenever that load
                // finishes.
                if (card.CoverUrl is not null) _ = LoadCoverAsync(card);
            }
            await ApplyBadgesAsync();
            // Checked again because ApplyBadgesAsync also awaits.
            if (filter != _activeFilter) return;
            ResultsStatus.Text = _results.Count == 0 ? "No results — try loosening the filters." : $"{_results.Count} results loaded";
            ResultsStatus.Visibility = Visibility.Visible;
            LoadMoreButton.Visibility = media.Count == PageSize
                ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception)
        {
            if (filter != _activeFilter) return;
            // Only appended pages roll back. A failed first page stays at page 1.
            if (append) filter.Page--;
            ResultsStatus.Text = "Search failed — check your connection or filters.";
            ResultsStatus.Visibility = Visibility.Visible;
        }
    }

    private AniListMediaFilter BuildFilter()
    {
        var filter = new AniListMediaFilter
        {
            Search = string.IsNullOrWhiteSpace(SearchBox.Text) ? null : SearchBox.Text.Trim(),
            Sort = (SortBox.SelectedItem as ComboBoxItem)?.Tag as string,
            PerPage = PageSize,
        };

        // Each checked box adds its AniList format value; with nothing checked, the list stays
        // empty.
        AddIfChecked(filter.FormatIn, FmtTv, "TV");
        AddIfChecked(filter.FormatIn, FmtTvShort, "TV_SHORT");
        AddIfChecked(filter.FormatIn, FmtMovie, "MOVIE");
        AddIfChecked(filter.FormatIn, FmtOva, "OVA");
        AddIfChecked(filter.FormatIn, FmtOna, "ONA");
        AddIfChecked(filter.FormatIn, FmtSpecial, "SPECIAL");

        AddIfChecked(filter.StatusIn, StReleasing, "RELEASING");
        AddIfChecked(filter.StatusIn, StFinished, "FINISHED");
        AddIfChecked(filter.StatusIn, StNotYet, "NOT_YET_RELEASED");
        AddIfChecked(filter.StatusIn, StCancelled, "CANCELLED");
        AddIfChecked(filter.StatusIn, StHiatus, "HIATUS");

        // Year text "2015" sets 2015, while "0", a negative number or non-numeric text leaves
        // SeasonYear unset.
        if (int.TryParse(YearBox.Text, out var year) && year > 0) filter.SeasonYear = year;

        foreach (var child in GenrePanel.Children)
        {
            // Children that are not chip buttons carrying a TagFilter are skipped; chips in the
            // None state add nothing.
            if (child is not WpfButton { Tag: TagFilter tf }) continue;
            if (tf.State == TagState.Include) filter.GenreIn.Add(tf.Value);
            else if (tf.State == TagState.Exclude) filter.GenreNotIn.Add(tf.Value);
        }

        return filter;
    }

    private static void AddIfChecked(List<string> target, System.Windows.Controls.CheckBox box, string value)
    {
        // IsChecked is a nullable bool, so an indeterminate box counts as unchecked.
        if (box.IsChecked == true) target.Add(value);
    }

    private static async Task LoadCoverAsync(AnimeCard card)
    {
        // When the cache returns null, the card keeps its current cover.
        var image = await ImageCache.GetAsync(card.CoverUrl!, 150);
        if (image is not null) card.Cover = image;
    }

    private void Card_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not AnimeCard card) return;
        // Cards without source media do nothing when clicked.
        if (card.Source is null) return;
        // The details page receives the media together with this page's type before navigation.
        _detailsPage.SetAnime(card.Source, typeof(AnimeAdvancedSearchPage));
        NavigationHelper.FindNavigationView(this)?.Navigate(typeof(AnimeDetailsPage));
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // Back always goes to AnimePage.
        NavigationHelper.FindNavigationView(this)?.Navigate(typeof(AnimePage));
    }
}
