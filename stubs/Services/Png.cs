// Stand-in for the image hosts' files (MangaDex pages, AniList covers and banners, Toonily
// pages): 1×1 placeholder images, built in code.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace Sordle.Stubs;

/// <summary>1×1 PNG images of one colour.</summary>
internal static class Png
{
    /// <summary>A white one.</summary>
    public static readonly byte[] Blank = Of(255, 255, 255);

    /// <summary>A 1×1 RGB PNG of the given colour.</summary>
    public static byte[] Of(byte red, byte green, byte blue)
    {
        using var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10]);
        // Width 1, height 1, 8-bit RGB, no interlace.
        WriteChunk(png, "IHDR", [0, 0, 0, 1, 0, 0, 0, 1, 8, 2, 0, 0, 0]);
        using var pixels = new MemoryStream();
        using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, leaveOpen: true))
            zlib.Write([0, red, green, blue]); // the row's filter byte, then the pixel
        WriteChunk(png, "IDAT", pixels.ToArray());
        WriteChunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void WriteChunk(Stream png, string type, byte[] data)
    {
        byte[] body = [.. Encoding.ASCII.GetBytes(type), .. data];
        Span<byte> word = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
        png.Write(word);
        png.Write(body);
        BinaryPrimitives.WriteUInt32BigEndian(word, Crc32(body));
        png.Write(word);
    }

    private static uint Crc32(byte[] bytes)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in bytes)
        {
            crc ^= b;
            for (var i = 0; i < 8; i++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }
        return ~crc;
    }
}
