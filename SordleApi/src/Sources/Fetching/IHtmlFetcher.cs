namespace Sordle.Api.Sources.Fetching;

/// <summary>
/// What scrapers use to download pages. One implementation per source, because cookies,
/// headers and rate limits are per site, and the Cloudflare path needs somewhere to put
/// what it learns.
/// </summary>
public interface IHtmlFetcher
{
	Task<FetchResult> GetAsync(string url, FetchOptions? options = null, CancellationToken cancellationToken = default);

	Task<FetchResult> PostFormAsync(
		string url,
		IReadOnlyDictionary<string, string> form,
		FetchOptions? options = null,
		CancellationToken cancellationToken = default);

	/// <summary>Called by the challenge path so later plain fetches ride the same session.</summary>
	void SetCookie(Uri site, string name, string value);
}

/// <param name="Referer">The Referer header to send, if any.</param>
/// <param name="Headers">Extra request headers.</param>
/// <param name="Ajax">
/// Sends the X-Requested-With: XMLHttpRequest header some chapter endpoints need.
/// </param>
public sealed record FetchOptions(
	string? Referer = null,
	IReadOnlyDictionary<string, string>? Headers = null,
	bool Ajax = false);

public sealed record FetchResult(int StatusCode, string Body, string FinalUrl);

/// <summary>
/// A source refused the request. Distinct from an HTTP error so a caller can tell a
/// refused request from a missing resource.
/// </summary>
public sealed class SourceBlockedException : Exception
{
	public SourceBlockedException(string sourceKey, int statusCode)
		: base($"{sourceKey} refused the request (HTTP {statusCode}).")
	{
		SourceKey = sourceKey;
		StatusCode = statusCode;
	}

	public string SourceKey { get; }
	public int StatusCode { get; }
}
