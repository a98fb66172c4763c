/*
 * Settable defaults for the MangaDex client; of these, MangaDexClient reads only BaseUrl, and only
 * when its HttpClient has no base address.
 */
namespace Sordle.Api.MangaDex;

public sealed class MangaDexOptions
{
    public string BaseUrl { get; set; } = "https://api.mangadex.org";

    public string AuthTokenUrl { get; set; } = "https://auth.mangadex.org/realms/mangadex/protocol/openid-connect/token";

    public string UserAgent { get; set; } = "Sordle/0.1 (+https://github.com/; anime-manga-tracker)";

    public TimeSpan MinRequestInterval { get; set; } = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Where image-load reports go; null sends them to MangaDex@Home's report endpoint.
    /// </summary>
    public string? ReportUrl { get; set; }

    /// <summary>
    /// Null by default; a positional record, so constructing one requires all four values.
    /// </summary>
    public MangaDexCredentials? Credentials { get; set; }
}

public sealed record MangaDexCredentials(
    string ClientId,
    string ClientSecret,
    string Username,
    string Password);
