using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Extensions.DependencyInjection;
using Sordle.Api.AniList;
using Sordle.Api.AniList.Models;
using Sordle.Core.Lists;
using Sordle.Core.Models;
using Sordle.Core.Progress;
using Sordle.Media;
using Sordle.Views.Controls;
using Image = Wpf.Ui.Controls.Image;
using TextBox = Wpf.Ui.Controls.TextBox;

namespace Sordle.Views.Pages;

/// <summary>
/// The detail page for one anime: cover, banner backdrop, metadata,
/// description, genres/tags, and the user controls —
/// list management and watched-episode progress.
/// </summary>
public partial class AnimeDetailsPage : Page
{
    // Banners load at 1200 for the wide backdrop band; the cover stays at 512.
    private const int CoverDecodeWidth = 512;

    private readonly IListStore _listStore;
    private readonly CachedAniListService _aniList;
    private readonly IProgressStore _progressStore;
    private Type _backTarget = typeof(AnimePage);
    private AniMedia? _media;
    private List<ListChoice> _choices = [];

    public AnimeDetailsPage(IListStore listStore, CachedAniListService aniList, IProgressStore progressStore)
    {
        _listStore = listStore;
        _aniList = aniList;
        _progressStore = progressStore;
        InitializeComponent();
    }

    /// <summary>
    /// Shows details for <paramref name="media"/>, returning to <paramref name="origin"/>
    /// on back.
    /// </summary>
    /// <param name="origin">
    /// The page type to return to; defaults to the anime search so list navigation,
    /// which can't pass an origin, still lands somewhere sensible.
    /// </param>
    public void SetAnime(AniMedia media, Type? origin = null)
    {
        _media = media;
        _backTarget = origin ?? typeof(AnimePage);

        // The cached copy fills the page right away; LoadFullAsync repaints it later with the full
        // record.
        ApplyDetails(media);
        // Leftover confirmation text, an open popup and the total from the previous title are
        // cleared here.
        Confirmation.Visibility = Visibility.Collapsed;
        ListPopup.IsOpen = false;
        TotalBox.Text = string.Empty;

        _ = LoadCoverAsync(media); // Fire-and-forget
        _ = LoadProgressAsync(media);

        _ = LoadFullAsync(media);
    }

    /// <summary>
    /// Imported lists carry only the id and cover URL, so the description and
    /// tags arrive as a second query and refill the page when they do.
    /// </summary>
    private void ApplyDetails(AniMedia media)
    {
        TitleText.Text = media.DisplayTitle;

        // AniList describes in HTML; the page shows plain text.
        string description = StripHtml(media.Description);
        DescriptionText.Text = string.IsNullOrWhiteSpace(description)
            ? "No description available."
            : description;

        MetaChips.Children.Clear();
        if (!string.IsNullOrWhiteSpace(media.Format))
            AddChip(MetaChips, FormatLabel(media.Format));
        if (media.SeasonYear is { } year)
            AddChip(MetaChips, year.ToString());
        if (!string.IsNullOrWhiteSpace(media.Status))
            AddChip(MetaChips, TitleCase(media.Status));
        // A score of 0 or less is treated as unscored and gets no chip.
        if (media.AverageScore is { } score and > 0)
            AddChip(MetaChips, $"{score}%");

        TagChips.Children.Clear();
        foreach (string genre in media.Genres)
            AddChip(TagChips, genre, accent: true);
        foreach (AniTag tag in media.Tags)
            if (!string.IsNullOrWhiteSpace(tag.Name))
                AddChip(TagChips, tag.Name, accent: true);

    }

    private async Task LoadFullAsync(AniMedia media)
    {
        try
        {
            AniMedia? full = await _aniList.GetAnimeAsync(media.Id);
            // Setting _media to another title makes this false, so a reply for a page the user has
            // left can't repaint the page now shown.
            if (full is not null && ReferenceEquals(_media, media)) // guard: user may have navigated away
            {
                ApplyDetails(full);
                // The total is filled only while the box is still empty, so a total the user typed
                // or one loaded from saved progress is never overwritten by the fetched episode
                // count.
                if (string.IsNullOrWhiteSpace(TotalBox.Text)
                    && full.Episodes is { } episodes)
                    TotalBox.Text = episodes.ToString();
            }
        }
        catch
        {
            // The page keeps the cached copy.
        }
    }

    /// <summary>
    /// The small cover goes to the front slot and the banner — when the title
    /// has one — spreads wide under the hero. Each from its own URL, so a
    /// banner fetch can never repaint the cover. Missing banners fall back to
    /// the cover as a dim, blurred backdrop rather than leaving empty light.
    /// </summary>
    private async Task LoadCoverAsync(AniMedia media)
    {
        // The previous title's images go first, so a title without a cover, or whose cover fails,
        // shows none.
        CoverImage.Source = null;
        HeroBackdropBrush.ImageSource = null;
        if (media.CoverUrl is not { } coverUrl)
        {
            return;
        }

        ImageSource? cover = await ImageCache.GetAsync(coverUrl, CoverDecodeWidth);

        // Without a banner the cover is fetched again at width 64; that image is blurred at radius
        // 34, so the low resolution doesn't show.
        ImageSource? backdrop = media.BannerImage is { } bannerUrl
            ? await ImageCache.GetAsync(bannerUrl, decodeWidth: 1200)
            : await ImageCache.GetAsync(coverUrl, decodeWidth: 64);

        // Both awaits above must finish first, so a slow banner also delays the cover. If the
        // cover fails, neither image is applied.
        if (cover is not null && ReferenceEquals(_media, media)) // guard: user may have navigated away
        {
            CoverImage.Source = cover;
            // A real banner only gets a light blur of 6; the cover fallback is blurred at 34 to
            // turn it into a soft wash.
            HeroBlur.Radius = media.BannerImage is not null ? 6 : 34;
            HeroBackdropBrush.ImageSource = backdrop;
        }
    }

    private async Task LoadProgressAsync(AniMedia media)
    {
        TitleProgress? progress = await _progressStore.GetAsync(MediaSource.AniList, media.Id.ToString());
        if (!ReferenceEquals(_media, media))
        {
            return;
        }

        // The store keeps chapter fields, which this page reuses to hold episodes. A fractional
        // count such as 3.5 shows as 3.
        WatchedBox.Text = progress?.ChaptersRead is { } read ? ((int)read).ToString() : string.Empty;
        // Saved progress wins over the catalogue episode count; when neither is set the box keeps
        // what it holds: empty, or the full record's count if that arrived first.
        TotalBox.Text = progress?.TotalChapters?.ToString() ?? (media.Episodes?.ToString() ?? TotalBox.Text);
    }

    private async void Progress_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_media is null)
            return;

        // Text that isn't a whole number, including empty text, parses to null, so clearing a box
        // saves null rather than zero.
        double? read = int.TryParse(WatchedBox.Text, out int r) ? r : null;
        int? total = int.TryParse(TotalBox.Text, out int t) ? t : null;

        // Both values are saved every time either box loses focus, even if nothing changed.
        await _progressStore.SetChaptersReadAsync(MediaSource.AniList, _media.Id.ToString(), read);
        await _progressStore.SetTotalChaptersAsync(MediaSource.AniList, _media.Id.ToString(), total);
    }

    private async void AddToList_Click(object sender, RoutedEventArgs e)
    {
        if (_media is null)
            return;

        IReadOnlyList<UserList> lists = await _listStore.GetListsAsync();
        // Lists that already hold the title start out checked and are skipped on commit, so adding
        // never creates duplicate entries.
        _choices = lists.Where(l => l.Kind == MediaKind.Anime).Select(l => new ListChoice(l, AlreadyContains(l))).ToList();

        ListChoices.ItemsSource = _choices;
        NoListsHint.Visibility = _choices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        NewListName.Text = string.Empty;

        ListPopup.IsOpen = true;
    }

    /// <summary>
    /// Membership is matched on source and the id as a string, the same key AddToListAsync writes.
    /// </summary>
    private bool AlreadyContains(UserList list) =>
        _media is not null &&
        list.Entries.Any(x => x.Source == MediaSource.AniList && x.SourceId == _media.Id.ToString());

    private async void CommitAdd_Click(object sender, RoutedEventArgs e)
    {
        if (_media is null)
            return;

        int added = 0;

        // Each list is added in turn and only successful adds are counted. The count drives the
        // confirmation text, e.g. 2 lists plus a new list gives "Added to 3 lists".
        foreach (ListChoice choice in _choices.Where(c => c.IsChecked && !c.AlreadyAdded))
            if (await AddToListAsync(choice.List))
                added++;

        // A blank or whitespace name creates no list. A non-blank name always creates a new list,
        // even if another list already has that name.
        string name = NewListName.Text?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(name))
        {
            UserList list = await _listStore.CreateListAsync(name, MediaKind.Anime);
            if (await AddToListAsync(list))
                added++;
        }

        // The popup closes even when nothing was added. With a count of 0 no confirmation is
        // shown.
        ListPopup.IsOpen = false;
        if (added > 0)
        {
            Confirmation.Text = added == 1 ? "Added to 1 list" : $"Added to {added} lists";
            Confirmation.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Callers must check _media for null first; the null-forgiving operator hides that
    /// requirement.
    /// </summary>
    private Task<bool> AddToListAsync(UserList list) =>
        _listStore.AddEntryAsync(
            list.Id,
            MediaSource.AniList,
            _media!.Id.ToString(),
            _media.DisplayTitle,
            _media.CoverUrl);

    private void Back_Click(object sender, RoutedEventArgs e) =>
        NavigationHelper.FindNavigationView(this)?.Navigate(_backTarget, null);

    /// <summary>
    /// The hero's own corners don't match the FluentWindow's — the far
    /// top corner falls outside the window's rounded rect, so the band's
    /// corners showed square. The clip is the band's rounded rect, sized to
    /// follow it.
    /// </summary>
    private void HeroClip_SizeChanged(object sender, SizeChangedEventArgs e) =>
        HeroClip.Clip = new RectangleGeometry(
            new Rect(0, 0, HeroClip.ActualWidth, HeroClip.ActualHeight),
            17,
            17);

    /// <summary>
    /// Favorites is the anime twin of the manga one — created once, found by
    /// name afterward.
    /// </summary>
    private async void Favorite_Click(object sender, RoutedEventArgs e)
    {
        if (_media is null)
            return;

        IReadOnlyList<UserList> lists = await _listStore.GetListsAsync();
        // The lookup is by exact, case-sensitive name. A list renamed away from "Favorites" makes
        // the next click create a new one.
        UserList? favorites = lists.FirstOrDefault(l => l.Kind == MediaKind.Anime && l.Name == "Favorites");
        favorites ??= await _listStore.CreateListAsync("Favorites", MediaKind.Anime);

        // A false result is reported as "Already in Favorites".
        bool added = await AddToListAsync(favorites);
        Confirmation.Text = added ? "Added to Favorites" : "Already in Favorites";
        Confirmation.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Mirrors the manga detail page's chip: quiet panel, or accent-tinted for
    /// the genre/tag strip.
    /// </summary>
    private static void AddChip(Panel panel, string text, bool accent = false)
    {
        panel.Children.Add(
            new Border
            {
                Style = Res<Style>(accent ? "Style.Chip.Accent" : "Style.Chip.Quiet"),
                Background = accent ? Res<Brush>("Brush.Anime.Soft") : Res<Brush>("Brush.Overlay.White"),
                BorderBrush = accent ? Res<Brush>("Brush.Anime.Stroke") : Brushes.Transparent,
                Child = new TextBlock
                {
                    Text = text,
                    Style = Res<Style>("Text.Chip"),
                    Foreground = Res<Brush>(accent ? "Brush.Anime" : "Brush.Text.Secondary"),
                },
            });
    }

    private static T Res<T>(string key)
    {
        object? value = Application.Current.Resources[key];
        // A missing key returns null, and the cast then hands back null rather than throwing.
        return (T)value!;
    }

    /// <summary>
    /// Underscores become spaces before casing, e.g. "NOT_YET_RELEASED" becomes "Not Yet Released".
    /// </summary>
    private static string TitleCase(string value) =>
        System.Globalization.CultureInfo.InvariantCulture.TextInfo
            .ToTitleCase(value.Replace('_', ' ').ToLowerInvariant());

    /// <summary>
    /// These acronyms are listed explicitly because TitleCase would lower them, e.g. "OVA" would
    /// become "Ova".
    /// </summary>
    private static string FormatLabel(string format) => format switch
    {
        "TV" => "TV",
        "TV_SHORT" => "TV Short",
        "OVA" => "OVA",
        "ONA" => "ONA",
        _ => TitleCase(format),
    };

    private static string StripHtml(string? html)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return string.Empty;
        }

        // Line breaks are converted before the remaining tags are stripped, otherwise they would
        // be lost with the other tags.
        string text = System.Text.RegularExpressions.Regex.Replace(
            html, "<br\\s*/?>", "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        text = System.Text.RegularExpressions.Regex.Replace(text, "<[^>]+>", string.Empty);
        // Entities are decoded last so that escaped angle brackets in the text aren't taken for
        // tags and removed.
        return System.Net.WebUtility.HtmlDecode(text).Trim();
    }
}
