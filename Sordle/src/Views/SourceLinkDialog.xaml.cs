using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Sordle.Api.Sources;
using Sordle.Core.Models;
using Sordle.Core.Sources;

namespace Sordle.Views;

/// <summary>
/// Links a title to its page on a manga source, or marks the title as not being on it.
/// </summary>
public partial class SourceLinkDialog : Window
{
    private readonly IMangaSource _source;
    private readonly string _title;
    private readonly bool _pasteOnly;
    // Each search takes the next number; a reply whose search was overtaken by a newer one is dropped.
    private int _searchGeneration;

    /// <param name="source">The source to search.</param>
    /// <param name="title">The seeded title, used to search with and to pre-select the best hit.</param>
    /// <param name="existing">The current link, whose URL pre-fills the paste field; null when there is none.</param>
    /// <param name="pasteOnly">
    /// True to hide the search and its results, so the dialog only offers the paste field.
    /// </param>
    public SourceLinkDialog(IMangaSource source, string title, SourceLink? existing, bool pasteOnly)
    {
        _source = source;
        _title = title;
        _pasteOnly = pasteOnly;

        InitializeComponent();

        Title = $"Link {source.DisplayName}";
        HeaderText.Text = pasteOnly
            ? $"Where is “{title}” on {source.DisplayName}?"
            : $"Find “{title}” on {source.DisplayName}";

        PasteLabel.Text = pasteOnly
            ? $"Paste the title’s page on {source.DisplayName}:"
            : $"Or paste the title’s {source.DisplayName} page:";

        QueryBox.Text = title;
        UrlBox.Text = existing?.SourceUrl ?? string.Empty;

        if (pasteOnly)
        {
            SearchRow.Visibility = Visibility.Collapsed;
            Results.Visibility = Visibility.Collapsed;
        }

        // Searching on Loaded rather than in the constructor lets the window appear before the
        // source responds.
        Loaded += async (_, _) =>
        {
            if (!pasteOnly)
                await SearchAsync();
        };
    }

    /// <summary>
    /// The outcome, which is also what the caller should store: populated from either the selected
    /// result or the pasted URL, and <see cref="LinkResult.Ignore"/> marking a source the title was never on.
    /// </summary>
    public LinkResult? Result { get; private set; }

    private async Task SearchAsync()
    {
        var query = QueryBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(query))
            return;

        StatusText.Text = string.Empty;
        // The old results are cleared first, so a failed search cannot leave stale hits selectable
        // with the new query.
        Results.ItemsSource = null;
        var generation = ++_searchGeneration;

        try
        {
            var hits = await _source.SearchAsync(query);
            if (generation != _searchGeneration)
                return;

            // Ranked against the seeded title, best match first.
            var ranked = hits
                .Select(h => new HitItem(h, TitleMatcher.Score([_title], h.Title)))
                .OrderByDescending(i => i.Score)
                .ToList();

            Results.ItemsSource = ranked;

            if (ranked.Count == 0)
                StatusText.Text = $"No results on {_source.DisplayName} for “{query}”.";
            else
                Results.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            if (generation == _searchGeneration)
                StatusText.Text = $"{_source.DisplayName} could not be searched: {ex.Message}";
        }
    }

    private async void Search_Click(object sender, RoutedEventArgs e) => await SearchAsync();

    private async void QueryBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Marked handled so Enter only searches and is not also taken as a key press by other
            // elements.
            e.Handled = true;
            await SearchAsync();
        }
    }

    private void Results_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicking empty list space leaves no selection, so nothing is linked.
        if (Results.SelectedItem is HitItem)
            Link_Click(sender, e);
    }

    /// <summary>
    /// Confirms the chosen link. A pasted URL wins over the result list if both are present.
    /// </summary>
    private void Link_Click(object sender, RoutedEventArgs e)
    {
        var pasted = UrlBox.Text?.Trim();

        // A non-empty paste field overrides the selection, even when it holds an unparsable URL;
        // that case falls through to the error message.
        if (!_pasteOnly && Results.SelectedItem is HitItem selected &&
            string.IsNullOrWhiteSpace(pasted))
        {
            Result = new LinkResult(selected.Hit.SourceMangaId, selected.Hit.Title, selected.Hit.Url);
            DialogResult = true;
            return;
        }

        if (!string.IsNullOrWhiteSpace(pasted) && _source.TryParseMangaUrl(pasted, out var id))
        {
            // In paste-only mode the seeded title is stored; otherwise there is no name for the
            // pasted page, so the URL stands in as the title.
            Result = new LinkResult(id, _pasteOnly ? _title : pasted, pasted);
            DialogResult = true;
            return;
        }

        // Reached when nothing is selected and the paste is empty or not recognised by the source.
        StatusText.Text = _pasteOnly
            ? $"That does not look like a {_source.DisplayName} page URL."
            : "Pick a result, or paste the page URL.";
    }

    /// <summary>
    /// Records that the source has no page for this title.
    /// </summary>
    private void Ignore_Click(object sender, RoutedEventArgs e)
    {
        // Empty id, title and URL; callers must check Ignore before using those fields.
        Result = new LinkResult(string.Empty, string.Empty, string.Empty, Ignore: true);
        DialogResult = true;
    }

    /// <summary>
    /// Cancel leaves Result null, which is how callers tell it apart from Ignore.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private sealed class HitItem(SourceSearchHit hit, double score)
    {
        public SourceSearchHit Hit { get; } = hit;
        public double Score { get; } = score;

        public string Title => Hit.Title;

        /// <summary>
        /// P0 formats the score as a whole percentage, so 0.87 is shown as 87 %.
        /// </summary>
        public string Detail => $"{Score:P0} match  ·  {Hit.Url}";
    }

    /// <param name="Ignore">
    /// True when the title is not on this source at all, as opposed to cancelling.
    /// </param>
    public sealed record LinkResult(string SourceMangaId, string Title, string Url, bool Ignore = false);
}
