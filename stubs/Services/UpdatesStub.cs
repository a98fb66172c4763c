// Stand-in for Sordle's update feed and installer.
namespace Sordle.Stubs;

public static class UpdatesStub
{
    public static void MapUpdates(this WebApplication app)
    {
    }
}
