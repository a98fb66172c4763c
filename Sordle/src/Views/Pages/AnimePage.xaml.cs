using System.Windows.Input;
using Sordle.Api;
using Sordle.Api.AniList;
using Sordle.Api.AniList.Models;
using Sordle.Core.Lists;
using Sordle.Core.Models;
using Sordle.Media;

namespace Sordle.Views.Pages;

/// <summary>
/// The "Anime" nav item, the twin of <see cref="MangaPage"/>: trending anime under a search box
/// whose AniList results replace them; a card opens its details.
/// </summary>
public partial class AnimePage : Page
{
    private readonly CachedAniListService _aniList;
    private readonly AnimeDetailsPage _detailsPage;
    private readonly IListStore _listStore;
    private List<AnimeCard> _cards = [];
    private bool _trendingLoaded;

    /// <summary>Guards against a slow answer landing after a newer search or a clear.</summary>
    private int _generation;

    public AnimePage(CachedAniListService aniList, AnimeDetailsPage detailsPage, IListStore listStore,
        ContentRatings ratings)
    {
        _aniList = aniList;
        _detailsPage = detailsPage;
        _listStore = listStore;

        // Trending reloads on the next visit when the allowed ratings change.
        ratings.Changed += (_, _) => _trendingLoaded = false;

        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (!_trendingLoaded && string.IsNullOrWhiteSpace(SearchBox.Text))
        {
            _trendingLoaded = true;
            await ShowAsync("Trending", _aniList.GetTrendingAsync());
            return;
        }

        // Lists may have changed on other pages while the cards stayed in memory.
        await ApplyBadgesAsync();
    }

    private async void Search_Click(object sender, RoutedEventArgs e) => await SearchAsync();

    private async void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            await SearchAsync();
    }

    private async void ClearSearch_Click(object sender, RoutedEventArgs e)
    {
        SearchBox.Text = string.Empty;
        await ShowAsync("Trending", _aniList.GetTrendingAsync());
    }

    private async Task SearchAsync()
    {
        var query = SearchBox.Text?.Trim() ?? string.Empty;
        if (query.Length == 0)
            await ShowAsync("Trending", _aniList.GetTrendingAsync());
        else
            await ShowAsync($"Results for “{query}”", _aniList.SearchAsync(query));
    }

    /// <summary>Shows the anime the request returns under the given heading.</summary>
    private async Task ShowAsync(string heading, Task<List<AniMedia>> request)
    {
        var generation = ++_generation;
        SectionHeader.Text = heading;
        ClearButton.Visibility = heading == "Trending" ? Visibility.Collapsed : Visibility.Visible;
        ResultsStatus.Text = "Loading…";
        ResultsStatus.Visibility = Visibility.Visible;

        try
        {
            var media = await request;
            if (generation != _generation)
                return;

            _cards = [.. media.Select(m => new AnimeCard(m, m.DisplayTitle, m.CoverUrl))];
            ResultsItems.ItemsSource = _cards;
            ResultsStatus.Text = "Nothing found.";
            ResultsStatus.Visibility = _cards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            foreach (var card in _cards.Where(c => c.CoverUrl is not null))
                _ = LoadCoverAsync(card);
            await ApplyBadgesAsync();
        }
        catch (Exception)
        {
            if (generation != _generation)
                return;
            ResultsStatus.Text = "Couldn't reach AniList. Check your connection.";
            ResultsStatus.Visibility = Visibility.Visible;
        }
    }

    /// <summary>Stamps each card's list badge from the anime the user tracks.</summary>
    private async Task ApplyBadgesAsync()
    {
        try
        {
            var tracked = await _listStore.GetTrackedTitlesAsync(MediaKind.Anime);
            foreach (var card in _cards)
                card.ListName = tracked.TryGetValue(card.Id, out var name) ? name : null;
        }
        catch (Exception)
        {
            // A badge that can't be read is just absent.
        }
    }

    private static async Task LoadCoverAsync(AnimeCard card)
    {
        var image = await ImageCache.GetAsync(card.CoverUrl!, 150);
        if (image is not null)
            card.Cover = image;
    }

    private void Card_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not AnimeCard { Source: { } media })
            return;

        _detailsPage.SetAnime(media, typeof(AnimePage));
        NavigationHelper.FindNavigationView(this)?.Navigate(typeof(AnimeDetailsPage));
    }

    private void AdvancedSearch_Click(object sender, RoutedEventArgs e)
        => NavigationHelper.FindNavigationView(this)?.Navigate(typeof(AnimeAdvancedSearchPage));
}
