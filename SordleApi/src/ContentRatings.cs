namespace Sordle.Api;

/// <summary>
/// The content ratings the reader is willing to see — a persisted, safety-filter
/// preference.
///
/// Defaults to <c>safe</c> + <c>suggestive</c> when nothing is saved. The setting is read through
/// <see cref="Sordle.Core.Settings.ISettingsStore"/>.
/// </summary>
public sealed class ContentRatings
{
    /// <summary>The settings key the filter is stored under.</summary>
    public const string SettingsKey = "content.ratings";

    /// <summary>MangaDex's own name for the ratings, and the value the UI offers.</summary>
    public const string Safe = "safe";
    public const string Suggestive = "suggestive";
    public const string Erotica = "erotica";
    public const string Pornographic = "pornographic";

    /// <summary>Every rating, least to most explicit.</summary>
    public static readonly IReadOnlyList<string> All =
        [Safe, Suggestive, Erotica, Pornographic];

    /// <summary>What a reader gets without opting into anything.</summary>
    public static readonly IReadOnlyList<string> Default = [Safe, Suggestive];

    private readonly Sordle.Core.Settings.ISettingsStore _settings;
    private IReadOnlyList<string>? _allowed;

    public ContentRatings(Sordle.Core.Settings.ISettingsStore settings) => _settings = settings;

    /// <summary>Raised when the reader saves a new set.</summary>
    public event EventHandler? Changed;

    /// <summary>The ratings currently allowed — MangaDex's names, lower-cased.</summary>
    public async Task<IReadOnlyList<string>> GetAllowedAsync(CancellationToken cancellationToken = default)
    {
        if (_allowed is not null) return _allowed;

        string? saved = null;
        try { saved = await _settings.GetAsync(SettingsKey, cancellationToken); }
        // A read failure mustn't blank the lineup: the default stands in for this call only, so
        // the next call reads the saved set again.
        catch { return Default; }

        // A missing value splits to nothing, which Normalize turns into Default.
        return _allowed = Normalize((saved ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>Saves and applies the new set. Empty falls back to the default — a lineup with
    /// no ratings in it is just a lineup nobody can read.</summary>
    public async Task SetAllowedAsync(IEnumerable<string> ratings, CancellationToken cancellationToken = default)
    {
        var allowed = Normalize(ratings);
        await _settings.SetAsync(SettingsKey, string.Join(',', allowed), cancellationToken);
        // The cache changes only after the save returns, so a throwing SetAsync leaves the old set
        // in place and raises no Changed.
        _allowed = allowed;
        // Raised after the cache update, so handlers calling GetAllowedAsync see the new set.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Limits a query to the allowed ratings: ratings not allowed drop out, and a query
    /// left with none asks for the whole allowed set.</summary>
    public static void Apply(MangaDex.MangaQuery query, IReadOnlyList<string> allowed)
    {
        query.ContentRatings.RemoveAll(r => !allowed.Contains(r));
        if (query.ContentRatings.Count == 0) query.ContentRatings.AddRange(allowed);
    }

    private static IReadOnlyList<string> Normalize(IEnumerable<string> ratings)
    {
        // Trimming and lower-casing first lets stored text with spaces or capitals still match
        // All; the set removes duplicates.
        var chosen = ratings.Select(r => r.Trim().ToLowerInvariant()).ToHashSet();
        // Unknown names drop out here, and order always follows All rather than the input, so
        // "Erotica,SAFE,safe" becomes [safe, erotica]; if nothing known survives, Default comes
        // back instead.
        var ordered = All.Where(chosen.Contains).ToList();
        return ordered.Count > 0 ? ordered : Default;
    }
}
