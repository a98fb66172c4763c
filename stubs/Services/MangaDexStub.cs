// Stand-in for the MangaDex API's catalogue calls.
namespace Sordle.Stubs;

public static class MangaDexStub
{
    public static void MapMangaDex(this WebApplication app)
    {
    }
}
