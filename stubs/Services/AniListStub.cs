// Stand-in for AniList's GraphQL endpoint.
namespace Sordle.Stubs;

public static class AniListStub
{
    public static void MapAniList(this WebApplication app)
    {
    }
}
