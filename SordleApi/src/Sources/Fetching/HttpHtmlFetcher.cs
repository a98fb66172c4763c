using System.Net;
using Sordle.Api.MangaDex;

namespace Sordle.Api.Sources.Fetching;

/// <summary>
/// Downloads pages for scrapers. One handler per source, so a source's cookies live
/// with it and its politeness delay is its own. Wraps the same <see cref="RateLimitingHandler"/>
/// that MangaDex uses; the difference is that the floor is configurable per source.
/// </summary>
public sealed class HttpHtmlFetcher : IHtmlFetcher
{
	private readonly HttpClient _http;
	private readonly string _sourceKey;
	private readonly CookieContainer _cookies = new();

	public HttpHtmlFetcher(string sourceKey, string userAgent, TimeSpan minInterval)
	{
		_sourceKey = sourceKey;

		var handler = new HttpClientHandler
		{
			CookieContainer = _cookies,
			// Sites serve gzip and HttpClientHandler doesn't advertise it by default.
			// Without this, every response arrives as compressed bytes in the string and the parser sees nothing.
			AutomaticDecompression = DecompressionMethods.All,
			AllowAutoRedirect = true,
		};

		_http = new HttpClient(new RateLimitingHandler(userAgent, minInterval) { InnerHandler = handler })
		{
			Timeout = TimeSpan.FromSeconds(30),
		};

		// A browser-shaped Accept. Some CDNs refuse a Content-Type-less GET that says it wants JSON.
		_http.DefaultRequestHeaders.TryAddWithoutValidation(
			"Accept", "text/html,application/xhtml+xml,application/json;q=0.9,*/*;q=0.8");
		_http.DefaultRequestHeaders.TryAddWithoutValidation("Accept-Language", "en-US,en;q=0.9");
	}

	public Task<FetchResult> GetAsync(string url, FetchOptions? options = null, CancellationToken cancellationToken = default)
		=> SendAsync(new HttpRequestMessage(HttpMethod.Get, url), options, cancellationToken);

	public Task<FetchResult> PostFormAsync(
		string url,
		IReadOnlyDictionary<string, string> form,
		FetchOptions? options = null,
		CancellationToken cancellationToken = default)
	{
		var request = new HttpRequestMessage(HttpMethod.Post, url)
		{
			Content = new FormUrlEncodedContent(form),
		};
		return SendAsync(request, options, cancellationToken);
	}

	public void SetCookie(Uri site, string name, string value) => _cookies.Add(site, new Cookie(name, value));

	private async Task<FetchResult> SendAsync(HttpRequestMessage request, FetchOptions? options, CancellationToken cancellationToken)
	{
		using var _ = request;

		if (options?.Referer is { } referer)
			request.Headers.TryAddWithoutValidation("Referer", referer);

		if (options?.Ajax is true)
			request.Headers.TryAddWithoutValidation("X-Requested-With", "XMLHttpRequest");

		if (options?.Headers is { } headers)
			foreach (var (name, value) in headers)
				request.Headers.TryAddWithoutValidation(name, value);

		using var response = await _http.SendAsync(request, cancellationToken);
		var status = (int)response.StatusCode;

		// 403/429/503 from a title or chapter page means this IP has been noticed.
		// 404 is the source saying the thing doesn't exist, which is a result, not a block.
		if (status is 403 or 429 or 503)
			throw new SourceBlockedException(_sourceKey, status);

		if (status != 404)
			response.EnsureSuccessStatusCode();

		var body = await response.Content.ReadAsStringAsync(cancellationToken);
		var finalUrl = response.RequestMessage?.RequestUri?.ToString() ?? request.RequestUri?.ToString() ?? "";

		return new FetchResult(status, body, finalUrl);
	}
}
