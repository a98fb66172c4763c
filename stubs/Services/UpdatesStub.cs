// Stand-in for Sordle's update feed and installer. GET /updates/latest.json offers the release
// named by the setting Updates:Version (default 9.9.0): its version, the address of the installer
// on this server, the SHA-256 of the installer's bytes and notes. The installer's bytes are derived
// from the version. With Updates:WrongHash=true the feed's hash describes other bytes, as it would
// for a damaged or altered download.
using System.Security.Cryptography;
using System.Text;

namespace Sordle.Stubs;

public static class UpdatesStub
{
    public static void MapUpdates(this WebApplication app)
    {
        string version = app.Configuration["Updates:Version"] ?? "9.9.0";
        bool wrongHash = app.Configuration.GetValue<bool>("Updates:WrongHash");

        app.MapGet("/updates/latest.json", (HttpRequest request) =>
        {
            var installer = InstallerBytes(version);
            // The other bytes: the installer with its last byte flipped.
            byte[] hashed = wrongHash ? [.. installer[..^1], (byte)(installer[^1] ^ 0xFF)] : installer;
            return Results.Json(new
            {
                version,
                url = $"{request.Scheme}://{request.Host}{request.PathBase}/updates/{FileName(version)}",
                sha256 = Convert.ToHexString(SHA256.HashData(hashed)).ToLowerInvariant(),
                notes = $"Sordle {version}: installer of {installer.Length} bytes.",
            });
        });

        app.MapGet("/updates/{file}", (string file) => file == FileName(version)
            ? Results.File(InstallerBytes(version), "application/octet-stream")
            : Results.NotFound());
    }

    private static string FileName(string version) => $"Sordle-Setup-{version}.exe";

    /// <summary>96 KiB of SHA-256 blocks chained from the version, so each version has its own bytes.</summary>
    private static byte[] InstallerBytes(string version)
    {
        var bytes = new byte[96 * 1024];
        var block = SHA256.HashData(Encoding.UTF8.GetBytes("Sordle-Setup " + version));
        for (int i = 0; i < bytes.Length; i += block.Length)
        {
            block.CopyTo(bytes, i);
            block = SHA256.HashData(block);
        }
        return bytes;
    }
}
