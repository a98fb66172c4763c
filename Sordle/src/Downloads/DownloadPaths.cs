using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Sordle.Downloads;

/// <summary>
/// Where downloaded chapters live, and what their page files are called.
/// </summary>
public static class DownloadPaths
{
    // Leaves room for the page file name under the Windows path limit.
    private const int MaxFolderPathLength = 240;
    /// <summary>
    /// A title is cut to 80 characters first; the path limit may shorten it further.
    /// </summary>
    private const int MaxTitleLength = 80;

    public static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Sordle", "Manga");

    /// <summary>
    /// Windows characters out, whitespace collapsed, long titles cut.
    /// Empty or all-dots collapse to the fallback.
    /// </summary>
    public static string SanitizeTitle(string title, string fallback)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // GetInvalidFileNameChars also lists the path separators
        var cleaned = new string([.. title.Select(c => invalid.Contains(c) ? ' ' : c)]);
        // Trailing dots and spaces are removed because Windows drops them from folder names.
        cleaned = Regex.Replace(cleaned, @"\s+", " ").Trim().TrimEnd('.', ' ');

        if (cleaned.Length > MaxTitleLength)
            cleaned = cleaned[..MaxTitleLength].TrimEnd();

        return cleaned.Length == 0 ? fallback : cleaned;
    }

    /// <summary>Chapter 0001 / Chapter 0001.5; oneshots have no number, and two of them need two folders.</summary>
    public static string ChapterFolderName(string? number, string chapterId)
    {
        if (!string.IsNullOrWhiteSpace(number))
        {
            var parts = number.Trim().Split('.', 2);
            // NumberStyles.None rejects signs and spaces, so "-1" or "1e3" falls through to the
            // oneshot name.
            if (long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out long whole))
            {
                // Only digits after the dot are kept: "12.5b" gives "Chapter 0012.5".
                string fraction = parts.Length == 2 ? new string([.. parts[1].Where(char.IsDigit)]) : "";
                return fraction.Length == 0 ? $"Chapter {whole:0000}" : $"Chapter {whole:0000}.{fraction}";
            }
        }

        // Up to eight letters or digits of the chapter id keep oneshots of one manga in separate
        // folders.
        var tag = new string([.. chapterId.Where(char.IsLetterOrDigit).Take(8)]);
        return tag.Length == 0 ? "Oneshot" : $"Oneshot [{tag}]";
    }

    public static string ChapterFolder(string root, string title, string mangaId, string? number, string chapterId)
    {
        var name = ChapterFolderName(number, chapterId);
        var folderTitle = SanitizeTitle(title, mangaId);
        var folder = Path.Combine(root, folderTitle, name);

        // Shorten the title, never the chapter name, until the path fits.
        while (folder.Length > MaxFolderPathLength && folderTitle.Length > 8)
        {
            folderTitle = folderTitle[..^1].TrimEnd();
            folder = Path.Combine(root, folderTitle, name);
        }

        return folder;
    }

    /// <summary>001.jpg, keeping the source's own extension when it looks like an image's.</summary>
    public static string PageFileName(int index, string url)
    {
        var ext = ".jpg";
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            var guess = Path.GetExtension(uri.AbsolutePath).ToLowerInvariant();
            if (guess is ".jpg" or ".jpeg" or ".png" or ".webp" or ".gif" or ".avif")
                ext = guess;
        }
        // Numbering starts at 001 for index 0; three digits keep names sorted up to page 999.
        return $"{index + 1:000}{ext}";
    }
}
