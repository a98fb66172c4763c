/*
 * Checks the DownloadPaths naming rules: how a title becomes a folder name, how a chapter number
 * becomes a zero-padded folder name or a oneshot name, and how a zero-based page index and URL
 * become a file name.
 */
using Sordle.Downloads;

namespace Sordle.Tests;

/// <summary>Folder and file names of downloaded chapters.</summary>
public sealed class DownloadPathsTests
{
    [Fact]
    public void TitlesLoseInvalidCharactersAndTrailingDots()
    {
        // '/' and NUL are invalid in file names on every platform; Windows forbids more.
        Assert.Equal("Fate Zero the Movie", DownloadPaths.SanitizeTitle("  Fate/Zero\0 \t the   Movie... ", "id"));
        // Runs of whitespace collapse to one space and trailing dots go. A title with nothing left
        // after that falls back to the id passed in.
        Assert.Equal("manga-id", DownloadPaths.SanitizeTitle(" ... ", "manga-id"));
    }

    [Fact]
    public void LongTitlesAndPathsAreShortenedOnTheTitleOnly()
    {
        // 12 copies of an 11-character phrase make 132 characters; the expected cut is the first
        // 80 with the trailing space trimmed.
        var title = string.Concat(Enumerable.Repeat("Long Title ", 12));
        // A 180-character root leaves too little room under the 240 limit for the full title.
        var root = Path.Combine(Path.GetTempPath(), new string('r', 180));

        var cut = DownloadPaths.SanitizeTitle(title, "id");
        var folder = DownloadPaths.ChapterFolder(root, title, "id", "12", "c1");

        Assert.Equal(title[..80].TrimEnd(), cut);
        Assert.True(folder.Length <= 240, folder);
        Assert.Equal("Chapter 0012", Path.GetFileName(folder));
        Assert.Equal(root, Path.GetDirectoryName(Path.GetDirectoryName(folder)));
        // The title folder is a prefix of the 80-character cut, so it is shortened further to fit
        // the path while the chapter folder name stays whole.
        Assert.StartsWith(Path.GetFileName(Path.GetDirectoryName(folder))!, cut);
    }

    [Fact]
    public void ChaptersWithoutANumberGetOneshotFoldersOfTheirOwn()
    {
        // Leading space and a trailing non-digit suffix are dropped. The integer part is padded to
        // four digits and the fraction is kept, and "3." loses its dot.
        Assert.Equal("Chapter 0012.5", DownloadPaths.ChapterFolderName(" 12.5b", "c1"));
        Assert.Equal("Chapter 0003", DownloadPaths.ChapterFolderName("3.", "c1"));
        // With no usable number (null, "-1" or "Extra"), the id loses its hyphens and gives at
        // most eight characters in brackets. An id that is only hyphens gives plain "Oneshot".
        Assert.Equal("Oneshot [3fa85f64]", DownloadPaths.ChapterFolderName(null, "3fa85f64-5717-4562"));
        Assert.Equal("Oneshot [ab]", DownloadPaths.ChapterFolderName("-1", "a-b"));
        Assert.Equal("Oneshot", DownloadPaths.ChapterFolderName("Extra", "--"));
    }

    [Fact]
    public void PagesAreNumberedFromOneAndKeepImageExtensions()
    {
        // Index 0 becomes "001", and the extension is taken from the URL path, lowercased, with
        // the query ignored. A non-image extension such as ".php", and a relative path, both fall
        // back to ".jpg".
        Assert.Equal("001.png", DownloadPaths.PageFileName(0, "https://uploads.example/data/h/x1-abc.PNG?t=1"));
        Assert.Equal("003.jpg", DownloadPaths.PageFileName(2, "https://uploads.example/page.php?id=3"));
        Assert.Equal("004.jpg", DownloadPaths.PageFileName(3, "pages/4.png"));
    }
}
