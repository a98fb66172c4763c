/*
 * Obtains and caches an OAuth2 access token for MangaDex, with a single-permit semaphore around
 * every read and write of the token fields so concurrent callers share one token.
 * GetAccessTokenAsync returns the cached token until 30 seconds before expiry. After that it tries
 * a refresh-token grant, then falls back to a password grant with the configured credentials. A
 * failed token request returns null and records a parsed error reason, which goes into the
 * exception thrown when neither grant produces a token. Reset clears all token state, while
 * InvalidateAccessToken clears only the access token.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sordle.Api.MangaDex;

/// <summary>Performs the OAuth2 token fetch + refresh-token helpers.</summary>
public sealed class MangaDexAuthProvider
{
    private readonly HttpClient _http;
    private readonly MangaDexOptions _options;
    private string? _accessToken;
    private string? _refreshToken;
    private string? _lastTokenError;
    /// <summary>
    /// MinValue makes the expiry check fail until a token has been issued.
    /// </summary>
    private DateTimeOffset _expiresAt = DateTimeOffset.MinValue;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public MangaDexAuthProvider(HttpClient http, MangaDexOptions options)
    {
        _http = http;
        _options = options;
    }

    public bool IsConfigured => _options.Credentials is not null;

    public async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        // Checked before taking the gate, so unconfigured use fails at once instead of queueing.
        if (_options.Credentials is null)
            throw new InvalidOperationException(
                "MangaDex credentials are not configured. Set them via user-secrets/environment to use authenticated endpoints.");

        await _gate.WaitAsync(cancellationToken);

        try
        {
            // The 30-second margin means a token issued with ExpiresIn 900 at 12:00:00 is reused
            // only until 12:14:30, so a nearly expired token is not handed out.
            if (_accessToken is not null && DateTimeOffset.UtcNow < _expiresAt.AddSeconds(-30))
                return _accessToken;

            // A failed refresh gives null, and the next line then falls back to a full password
            // login.
            var token = _refreshToken is not null ? await RequestTokenAsync(RefreshForm(_refreshToken), cancellationToken) : null;

            token ??= await RequestTokenAsync(PasswordForm(_options.Credentials), cancellationToken);

            if (token is null)
            {
                // With a recorded error of "HTTP 401", the message gets " (HTTP 401)". With no
                // recorded error, nothing is added.
                var reason = _lastTokenError is { } detail ? $" ({detail})" : "";
                throw new InvalidOperationException(
                    $"MangaDex did not issue a token{reason}. Check the client id/secret and the login, and that the personal client is approved.");
            }

            _accessToken = token.AccessToken;
            _refreshToken = token.RefreshToken;
            // Expiry is counted from when the response was handled, not from when the request was
            // sent.
            _expiresAt = DateTimeOffset.UtcNow.AddSeconds(token.ExpiresIn);
            return _accessToken;
        }
        finally
        {
            // Released in finally, so a failed request or a cancellation does not leave the gate
            // held.
            _gate.Release();
        }
    }

    public void Reset()
    {
        _gate.Wait();

        try
        {
            _accessToken = null;
            _refreshToken = null;
            _expiresAt = DateTimeOffset.MinValue;
            _lastTokenError = null;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Keeps the refresh token, so the next GetAccessTokenAsync uses the refresh grant instead of
    /// logging in again.
    /// </summary>
    public void InvalidateAccessToken()
    {
        _gate.Wait();

        try
        {
            _accessToken = null;
            _expiresAt = DateTimeOffset.MinValue;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<TokenResponse?> RequestTokenAsync(IEnumerable<KeyValuePair<string, string>> form, CancellationToken cancellationToken)
    {
        using var content = new FormUrlEncodedContent(form);
        using var response = await _http.PostAsync(_options.AuthTokenUrl, content, cancellationToken);

        // A non-success status returns null instead of throwing, so the caller can fall back. A
        // 400 with a body that cannot be parsed records "HTTP 400".
        if (!response.IsSuccessStatusCode)
        {
            _lastTokenError = TokenError.TryParse(await response.Content.ReadAsStringAsync(cancellationToken))
                              ?? $"HTTP {(int)response.StatusCode}";
            return null;
        }

        return await response.Content.ReadFromJsonAsync<TokenResponse>(cancellationToken);
    }

    private static KeyValuePair<string, string>[] PasswordForm(MangaDexCredentials c) =>
    [
        new("grant_type", "password"),
        new("username", c.Username),
        new("password", c.Password),
        new("client_id", c.ClientId),
        new("client_secret", c.ClientSecret)
    ];

    private KeyValuePair<string, string>[] RefreshForm(string refreshToken)
    {
        // The null-forgiving operator relies on GetAccessTokenAsync having already checked
        // Credentials before any refresh form is built.
        var c = _options.Credentials!;
        return
        [
            new("grant_type", "refresh_token"),
            new("refresh_token", refreshToken),
            new("client_id", c.ClientId),
            new("client_secret", c.ClientSecret)
        ];
    }

    private sealed record TokenResponse(
        [property: JsonPropertyName("access_token")] string AccessToken,
        [property: JsonPropertyName("refresh_token")] string RefreshToken,
        [property: JsonPropertyName("expires_in")] int ExpiresIn);

    /// <summary>The RFC 6749 error object MangaDex returns on /token failures.</summary>
    private sealed record TokenError(
        [property: JsonPropertyName("error")] string? Error,
        [property: JsonPropertyName("error_description")] string? Description)
    {
        /// <summary>
        /// Joins the non-blank fields with ": ". For example, error "invalid_grant" with a blank
        /// description gives just "invalid_grant". Returns null when both fields are blank, so the
        /// caller uses the status code instead.
        /// </summary>
        public static string? TryParse(string body)
        {
            try
            {
                var parsed = JsonSerializer.Deserialize<TokenError>(body);
                if (parsed is null) return null;

                var joined = string.Join(": ",
                    new[] { parsed.Error, parsed.Description }.Where(s => !string.IsNullOrWhiteSpace(s)));
                return joined.Length > 0 ? joined : null;
            }
            catch
            {
                // Any deserialization failure, such as a non-JSON body, counts as no detail.
                return null;
            }
        }
    }
}
