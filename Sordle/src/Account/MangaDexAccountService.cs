using System.Net.Http;
using Sordle.Api.MangaDex;
using Sordle.Api.MangaDex.Models;

namespace Sordle.Account;

/// <summary>
/// The signed-in account's life in the app: connect (proves the credentials and learns the
/// username), disconnect (wipes everything), and the change notification the UI listens to.
/// </summary>
public sealed class MangaDexAccountService
{
    private readonly MangaDexOptions _options;
    private readonly MangaDexAuthProvider _auth;
    private readonly MangaDexClient _client;
    private readonly MangaDexCredentialStore _store;
    private readonly MangaDexSyncService _sync;

    public MangaDexAccountService(MangaDexOptions options, MangaDexAuthProvider auth,
        MangaDexClient client, MangaDexCredentialStore store, MangaDexSyncService sync)
    {
        _options = options;
        _auth = auth;
        _client = client;
        _store = store;
        _sync = sync;
    }

    public bool IsConnected => _options.Credentials is not null;
    public string? Username { get; private set; }

    public event EventHandler? Changed;

    /// <summary>Restores the stored account, if there is one.</summary>
    public void Initialize()
    {
        var stored = _store.Load();
        if (stored is null) return;

        _options.Credentials = stored.Credentials;
        Username = stored.Username;
        // Drops any auth state so the first request signs in with the restored credentials.
        _auth.Reset(); // a fresh login for this process
    }

    /// <summary>Proves the credentials; nothing is saved unless MangaDex accepts them.</summary>
    public async Task<string> ConnectAsync(MangaDexCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        var previous = _options.Credentials;
        var previousName = Username;
        // The new credentials are set before the call, because the user request needs them to sign
        // in.
        _options.Credentials = credentials;
        _auth.Reset();

        try
        {
            var user = await _client.GetCurrentUserAsync(cancellationToken)
                ?? throw new InvalidOperationException("MangaDex did not return the account.");
            // An account with no username still connects, under a generic name.
            Username = user.Attributes?.Username ?? "MangaDex user";
            // Saved only after MangaDex has answered, so a failed login never reaches the store.
            _store.Save(new StoredAccount(credentials, Username));
            Changed?.Invoke(this, EventArgs.Empty);
            return Username;
        }
        catch (Exception ex)
        {
            // A typo must not replace working credentials.
            _options.Credentials = previous;
            Username = previousName;
            _auth.Reset();
            throw new InvalidOperationException(Explain(ex), ex);
        }
    }

    public void Disconnect()
    {
        // The store is cleared first, so a failure later in this method does not leave credentials
        // to be restored on the next start.
        _store.Clear();
        _options.Credentials = null;
        Username = null;
        _auth.Reset();
        // Pending sync work is stopped so it does not run after sign-out.
        _sync.CancelPending();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private static string Explain(Exception ex) => ex switch
    {
        HttpRequestException => "Could not reach MangaDex: " + ex.Message,
        MangaDexApiException { Status: System.Net.HttpStatusCode.Unauthorized } =>
            "MangaDex rejected the login. Check the client id/secret and the username/password, and make sure the personal client is approved.",
        MangaDexApiException mdx => $"MangaDex answered {(int)mdx.Status}: {mdx.Message}",
        _ => ex.Message
    };
}
