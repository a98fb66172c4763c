namespace Sordle.Api.Sources.Fetching;

/// <summary>
/// A response a page's own scripts made, captured by the browser.
/// </summary>
/// <param name="Url">The request URL, which carries the parameters the page signed.</param>
/// <param name="Body">The raw response body.</param>
/// <param name="At">When it completed.</param>
public sealed record CapturedResponse(string Url, string Body, DateTimeOffset At);
