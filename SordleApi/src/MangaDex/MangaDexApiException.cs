/*
 * Carries the HTTP status and optional retry time of a failed MangaDex request; a 429 status marks
 * it as a rate limit.
 */
using System.Net;

namespace Sordle.Api.MangaDex;

public sealed class MangaDexApiException : Exception
{
    public MangaDexApiException(HttpStatusCode status, DateTimeOffset? retryAt, string message)
        : base(message)
    {
        Status = status;
        RetryAt = retryAt;
    }

    public HttpStatusCode Status { get; }
    public DateTimeOffset? RetryAt { get; }
    public bool IsRateLimit => Status == HttpStatusCode.TooManyRequests;
}
