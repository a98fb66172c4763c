// Stand-in for MangaDex sign-in (the OAuth2 token endpoint) and the account calls that need a
// bearer token: the user, its follows and reading statuses, the followed titles' feed and the read
// markers. The client, the account and its first read markers come from
// data/mangadex-account.json; tokens and markers live in memory, per server.
// Settings: MangaDex:TokenSeconds (access-token lifetime, default 900) and
// MangaDex:SessionSeconds (how long a sign-in's tokens keep working; unset, no limit).
using System.Security.Cryptography;
using System.Text.Json;

namespace Sordle.Stubs;

internal sealed record MdClient(string Id, string Secret);

internal sealed record MdAccount(
    string Id, string Username, string Password, List<string> Roles,
    Dictionary<string, string> Follows, Dictionary<string, List<string>> Read);

internal sealed record MdAccountData(MdClient Client, MdAccount Account);

internal sealed record MdReadBatch(List<string>? ChapterIdsRead, List<string>? ChapterIdsUnread);

public static class MangaDexAccountStub
{
    public static void MapMangaDexAccount(this WebApplication app)
    {
        var data = JsonSerializer.Deserialize<MdAccountData>(StubServer.ReadData("mangadex-account.json"), JsonSerializerOptions.Web)!;
        var (client, account, md) = (data.Client, data.Account, MangaDexCatalogue.Data);
        var sessions = new Sessions(
            TimeSpan.FromSeconds(app.Configuration.GetValue("MangaDex:TokenSeconds", 900)),
            app.Configuration.GetValue<int?>("MangaDex:SessionSeconds") is { } s ? TimeSpan.FromSeconds(s) : null);
        // This server's own copy of the read markers: manga id → chapter ids read.
        var read = account.Read.ToDictionary(p => p.Key, p => p.Value.ToHashSet());
        var followed = md.Manga.Where(m => account.Follows.ContainsKey(m.Id)).ToList();

        app.MapPost("/auth/token", async (HttpRequest req) =>
        {
            if (!req.HasFormContentType) return TokenError(400, "invalid_request", "Expected a form body");
            var form = await req.ReadFormAsync();
            if (form["client_id"] != client.Id || form["client_secret"] != client.Secret)
                return TokenError(401, "invalid_client", "Invalid client or invalid client credentials");
            return form["grant_type"].ToString() switch
            {
                "password" => form["username"] == account.Username && form["password"] == account.Password
                    ? sessions.SignIn()
                    : TokenError(400, "invalid_grant", "Invalid user credentials"),
                "refresh_token" => sessions.Refresh(form["refresh_token"]) ?? TokenError(400, "invalid_grant", "Token is not active"),
                _ => TokenError(400, "unsupported_grant_type", "Unsupported grant type"),
            };
        });

        IResult Signed(HttpRequest req, Func<IResult> answer) =>
            sessions.Accepts(req.Headers.Authorization.ToString()) ? answer() : MangaDexCatalogue.Error(401, "Not authenticated");

        // The user's version is always 1 here, while MangaDex raises it as the account changes.
        app.MapGet("/user/me", (HttpRequest req) => Signed(req, () => Results.Json(new
        {
            result = "ok",
            response = "entity",
            data = new { id = account.Id, type = "user", attributes = new { username = account.Username, roles = account.Roles, version = 1 } },
        })));

        app.MapGet("/user/follows/manga", (HttpRequest req) => Signed(req, () =>
            MangaDexCatalogue.Collection(followed, req.Query, 10, 100, m => md.MangaJson(m, req.Query["includes[]"].Contains("cover_art")))));

        app.MapGet("/user/follows/manga/feed", (HttpRequest req) => Signed(req, () =>
            MangaDexStub.Feed(md.Chapters.Where(c => account.Follows.ContainsKey(c.Manga)), req.Query)));

        app.MapGet("/manga/status", (HttpRequest req) => Signed(req, () => Results.Json(new { result = "ok", statuses = account.Follows })));

        app.MapGet("/manga/read", (HttpRequest req) => Signed(req, () =>
        {
            lock (read)
            {
                var marked = req.Query["ids[]"].Distinct().Where(id => read.ContainsKey(id!))
                    .ToDictionary(id => id!, id => read[id!].ToList());
                return req.Query["grouped"] == "true"
                    ? Results.Json(new { result = "ok", data = marked })
                    : Results.Json(new { result = "ok", data = marked.Values.SelectMany(ids => ids) });
            }
        }));

        app.MapGet("/manga/{id}/read", (string id, HttpRequest req) => Signed(req, () =>
        {
            lock (read) return Results.Json(new { result = "ok", data = read.GetValueOrDefault(id)?.ToList() ?? [] });
        }));

        app.MapPost("/manga/{id}/read", async (string id, HttpRequest req) =>
        {
            if (!sessions.Accepts(req.Headers.Authorization.ToString())) return MangaDexCatalogue.Error(401, "Not authenticated");
            if (md.FindManga(id) is null) return MangaDexCatalogue.Error(404, $"Manga with ID \"{id}\" not found");
            var batch = await req.ReadFromJsonAsync<MdReadBatch>();
            lock (read)
            {
                var marks = read.TryGetValue(id, out var set) ? set : read[id] = [];
                marks.UnionWith(batch?.ChapterIdsRead ?? []);
                marks.ExceptWith(batch?.ChapterIdsUnread ?? []);
            }
            return Results.Json(new { result = "ok" });
        });
    }

    /// <summary>RFC 6749's error body.</summary>
    private static IResult TokenError(int status, string error, string description) =>
        Results.Json(new { error, error_description = description }, statusCode: status);

    /// <summary>Sign-ins and the tokens issued for them. A refresh token works once and brings a
    /// new pair; every token stops working when its sign-in's lifetime is over.</summary>
    private sealed class Sessions(TimeSpan tokenLifetime, TimeSpan? sessionLifetime)
    {
        private readonly Dictionary<string, (DateTimeOffset SignedIn, DateTimeOffset Expires)> _access = [];
        private readonly Dictionary<string, DateTimeOffset> _refresh = [];

        public IResult SignIn()
        {
            lock (_access) return Issue(DateTimeOffset.UtcNow);
        }

        public IResult? Refresh(string? refreshToken)
        {
            lock (_access)
                return refreshToken is not null && _refresh.Remove(refreshToken, out var signedIn) && !Over(signedIn)
                    ? Issue(signedIn)
                    : null;
        }

        public bool Accepts(string authorization)
        {
            lock (_access)
                return authorization.StartsWith("Bearer ") && _access.TryGetValue(authorization[7..], out var token)
                    && token.Expires > DateTimeOffset.UtcNow && !Over(token.SignedIn);
        }

        private bool Over(DateTimeOffset signedIn) => sessionLifetime is { } life && DateTimeOffset.UtcNow - signedIn >= life;

        private IResult Issue(DateTimeOffset signedIn)
        {
            // Tokens here are random hex strings with nothing encoded in them, unlike the JWTs
            // that MangaDex's sign-in issues.
            var access = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            _access[access] = (signedIn, DateTimeOffset.UtcNow + tokenLifetime);
            _refresh[refresh] = signedIn;
            // The answer holds only these four fields, while MangaDex's token endpoint also sends
            // others, such as refresh_expires_in and scope.
            return Results.Json(new
            {
                access_token = access,
                refresh_token = refresh,
                expires_in = (int)tokenLifetime.TotalSeconds,
                token_type = "Bearer",
            });
        }
    }
}
