// Stand-in web server for the outside services Sordle talks to: the MangaDex API, AniList's
// GraphQL endpoint, the Toonily site and the update feed. Every answer is computed from the data
// in data/ and the request; nothing is a fixed response.
using Sordle.Stubs;

StubServer.Build(args).Run();

namespace Sordle.Stubs
{
    public static class StubServer
    {
        /// <summary>Builds the server; tests start it in-process with <c>--urls http://127.0.0.1:0</c>.</summary>
        public static WebApplication Build(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            app.MapMangaDex();
            app.MapMangaDexAccount();
            app.MapAniList();
            app.MapToonily();
            app.MapUpdates();
            return app;
        }

        /// <summary>Reads one file of the embedded data folder.</summary>
        public static string ReadData(string fileName)
        {
            using var stream = typeof(StubServer).Assembly.GetManifestResourceStream("data/" + fileName)
                ?? throw new FileNotFoundException("No stand-in data file " + fileName);
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }
}
