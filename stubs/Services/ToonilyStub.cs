// Stand-in for the Toonily site.
namespace Sordle.Stubs;

public static class ToonilyStub
{
    public static void MapToonily(this WebApplication app)
    {
    }
}
