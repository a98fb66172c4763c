namespace Sordle.Account;

using Sordle.Api.MangaDex;

/// <summary>
/// The signed-in MangaDex account as persisted between launches: the personal API client and the display name shown in the sidebar.
/// The password itself is never stored (MangaDex forbids automating the password grant; only the resulting tokens are kept).
/// </summary>
public sealed record StoredAccount(
    MangaDexCredentials Credentials,
    string Username);
