using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;


namespace Sordle.Media;

/// <summary>
/// Two-tier image cache: decoded memory + a disk copy under %AppData%\Sordle\covers,
/// so a poster is downloaded once and then reused across launches.
/// </summary>
internal static class ImageCache
{
    static readonly string CacheDir = InitCacheDir();
    static readonly HttpClient Http = CreateClient();
    static readonly ConcurrentDictionary<string, ImageSource> Memory = new();
    static readonly ConcurrentDictionary<string, Task<ImageSource?>> InFlight = new();

    public static async Task<ImageSource?> GetAsync(string url, int decodeWidth = 150)
    {
        var key = $"{decodeWidth}|{url}";
        if (Memory.TryGetValue(key, out var mem)) return mem;

        var img = await InFlight.GetOrAdd(key, _ => LoadAsync(url, decodeWidth));
        InFlight.TryRemove(key, out _);
        if (img is not null) Memory[key] = img;
        return img;
    }

    /// <summary>
    /// Fetch an image over HTTP and decode it, WITHOUT the shared <see cref="Memory"/>
    /// cache. For one-shot, potentially huge images — cover art decoded full-resolution
    /// (<paramref name="decodeWidth"/> 0) — where the caller holds the only reference.
    /// </summary>
    public static async Task<ImageSource?> DownloadAsync(string url, int decodeWidth = 0)
    {
        try
        {
            var bytes = await Http.GetByteArrayAsync(url).ConfigureAwait(false);
            return Decode(bytes, decodeWidth);
        }
        catch
        {
            return null;
        }
    }

    private static async Task<ImageSource?> LoadAsync(string url, int decodeWidth)
    {
        try
        {
            var path = PathFor(url);
            byte[] bytes;
            if (File.Exists(path))
            {
                bytes = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
            }
            else
            {
                bytes = await Http.GetByteArrayAsync(url).ConfigureAwait(false);
                await WriteToDiskAsync(path, bytes).ConfigureAwait(false);
            }

            return Decode(bytes, decodeWidth);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Decode bytes already in hand into a frozen <see cref="ImageSource"/>
    /// without the network or disk leg <see cref="GetAsync"/> runs.
    /// </summary>
    public static ImageSource? FromBytes(byte[] bytes, int decodeWidth = 0)
    {
        try
        {
            return Decode(bytes, decodeWidth);
        }
        catch
        {
            return null;
        }
    }

    private static ImageSource Decode(byte[] bytes, int decodeWidth)
    {
        var img = new BitmapImage();
        using (var ms = new MemoryStream(bytes))
        {
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad;
            if (decodeWidth > 0) img.DecodePixelWidth = decodeWidth;
            img.StreamSource = ms;
            img.EndInit();
        }
        img.Freeze();
        return img;
    }

    private static async Task WriteToDiskAsync(string path, byte[] bytes)
    {
        try { await File.WriteAllBytesAsync(path, bytes).ConfigureAwait(false); }
        catch { /* disk cache is best-effort */ }
    }

    private static string PathFor(string url)
    {
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)));
        return Path.Combine(CacheDir, hash + ".img");
    }

    private static string InitCacheDir()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Sordle", "covers");
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static HttpClient CreateClient()
    {
        var client = new HttpClient();
        client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent",
            "Sordle/0.1 (+https://github.com/; anime-manga-tracker)");
        return client;
    }
}
