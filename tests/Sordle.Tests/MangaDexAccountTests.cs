/*
 * Drives MangaDexClient and MangaDexSyncService against two stub servers and checks what reached
 * the wire through the host's WireLog. One server issues 20-second tokens and the other ends every
 * session at once, each set by a command-line setting. The tests check three things: a wrong
 * password stops at the token grant, a second call renews the token by refresh rather than by a
 * new password grant, and a 401 leads to one retry with a new token. A fourth check is that with
 * no credentials every account and sync call throws before any request is sent.
 */
using System.Net;
using Sordle.Api.MangaDex;
using Sordle.Core.Models;
using Sordle.Core.Progress;
using Sordle.Tests.Support;

namespace Sordle.Tests;

/// <summary>The stand-in issuing access tokens that live 20 s: less than the provider's 30 s
/// margin, so every call renews.</summary>
public sealed class ShortTokenStub : StubServerFixture
{
    protected override string[] Settings => ["--MangaDex:TokenSeconds=20"];
}

/// <summary>The stand-in ending each sign-in at once, so its tokens are refused.</summary>
public sealed class EndedSessionStub : StubServerFixture
{
    /// <summary>
    /// A zero-second session makes the account endpoint reject even a freshly issued token, which
    /// is what drives the retry path tested below.
    /// </summary>
    protected override string[] Settings => ["--MangaDex:SessionSeconds=0"];
}

/// <summary>Signing in to MangaDex through the app's auth provider and client.</summary>
public class MangaDexAccountTests(ShortTokenStub shortTokens, EndedSessionStub endedSessions)
    : IClassFixture<ShortTokenStub>, IClassFixture<EndedSessionStub>
{
    /// <summary>
    /// Shared with MangaDexSyncTests, which signs in with the same record; tests vary one field
    /// through a with-expression instead of changing it here.
    /// </summary>
    public static readonly MangaDexCredentials Account =
        new("personal-client-sordle-7f3a", "kq8V2mTz4pLx9Wc1", "sakura_reader", "petals-and-ink-42");

    [Fact]
    public async Task SignInRefusesAWrongPasswordWithTheReasonAndRenewsAnExpiredTokenByRefresh()
    {
        // The with-expression copies Account and changes only the password, so the client id and
        // secret in the grant stay the same.
        using var wrong = new MangaDexHost(shortTokens.BaseUrl, Account with { Password = "petals" });
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => wrong.Get<MangaDexClient>().GetCurrentUserAsync());
        Assert.Contains("invalid_grant: Invalid user credentials", refused.Message);
        // The refusal comes from the token request, so the client never gets as far as /user/me.
        Assert.DoesNotContain(wrong.Wire.Requests, r => r.Path == "/user/me");

        using var host = new MangaDexHost(shortTokens.BaseUrl, Account);
        var client = host.Get<MangaDexClient>();
        Assert.Equal("sakura_reader", (await client.GetCurrentUserAsync())!.Attributes.Username);
        Assert.Equal("sakura_reader", (await client.GetCurrentUserAsync())!.Attributes.Username);

        // Two calls give two token requests: the first body starts grant_type=password and the
        // second grant_type=refresh_token, because the 20 s token already needs renewing by the
        // second call.
        var tokens = host.Wire.Requests.Where(r => r.Path == "/auth/token").ToList();
        Assert.Equal(["grant_type=password", "grant_type=refresh_token"], tokens.Select(r => r.Body!.Split('&')[0]));
        Assert.All(tokens, r => Assert.Equal(200, r.Status));
        var calls = host.Wire.Requests.Where(r => r.Path == "/user/me").ToList();
        Assert.NotEqual(calls[0].Authorization, calls[1].Authorization);
    }

    [Fact]
    public async Task ARefusedTokenIsReplacedAndTriedOnceMore()
    {
        using var host = new MangaDexHost(endedSessions.BaseUrl, Account);

        // Sign-in itself succeeds here, so the failure surfaces as MangaDexApiException carrying
        // the HTTP status rather than the InvalidOperationException of a refused grant.
        var refused = await Assert.ThrowsAsync<MangaDexApiException>(() => host.Get<MangaDexClient>().GetCurrentUserAsync());

        Assert.Equal(HttpStatusCode.Unauthorized, refused.Status);
        var calls = host.Wire.Requests.Where(r => r.Path == "/user/me").ToList();
        // Exactly two calls means one try with the first token and one retry with a replacement,
        // after which the 401 is thrown instead of retrying again.
        Assert.Equal(2, calls.Count);
        Assert.NotEqual(calls[0].Authorization, calls[1].Authorization);
    }

    [Fact]
    public async Task WithoutCredentialsEveryAccountCallRefusesBeforeAnyRequest()
    {
        using var host = new MangaDexHost(shortTokens.BaseUrl);
        var client = host.Get<MangaDexClient>();
        var sync = host.Get<MangaDexSyncService>();
        const string manga = "aa000001-0000-4000-8000-000000000001";

        Func<Task>[] calls =
        [
            () => client.GetCurrentUserAsync(), () => client.GetFollowedMangaPageAsync(), () => client.GetFollowedMangaFeedAsync(),
            () => client.GetMangaStatusesAsync(), () => client.GetReadMarkersAsync([manga]), () => client.GetReadMarkersAsync(manga),
            () => client.MarkChaptersReadAsync(manga, ["x"], []), () => sync.ImportFollowsAsync(null!),
            () => sync.PullReadMarkersAsync(true), () => sync.SyncAllAsync(),
        ];
        // Each call is awaited in turn and must throw by itself; any request one of them sent
        // would appear in the log checked below.
        foreach (var call in calls) await Assert.ThrowsAsync<InvalidOperationException>(call);
        // Unlike the account calls, a progress write through the syncing store must complete
        // without throwing when no credentials are set.
        await host.Get<IProgressStore>().SetChaptersReadAsync(MediaSource.MangaDex, manga, 3);

        Assert.Empty(host.Wire.Requests);
    }
}
