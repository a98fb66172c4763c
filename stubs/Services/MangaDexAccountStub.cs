// Stand-in for MangaDex sign-in and the account calls.
namespace Sordle.Stubs;

public static class MangaDexAccountStub
{
    public static void MapMangaDexAccount(this WebApplication app)
    {
    }
}
