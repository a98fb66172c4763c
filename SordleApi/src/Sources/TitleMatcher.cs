using System.Text;

namespace Sordle.Api.Sources;

/// <summary>Scores how well a title found on a source matches a manga's known titles.</summary>
public static class TitleMatcher
{
    /// <summary>
    /// The best similarity (0..1) of <paramref name="candidate"/> to any of <paramref name="titles"/>,
    /// compared with case and punctuation folded away; 1 means equal after folding.
    /// </summary>
    public static double Score(IEnumerable<string> titles, string candidate)
    {
        var folded = Fold(candidate);
        if (folded.Length == 0)
            return 0;

        double best = 0;
        foreach (var title in titles)
        {
            var other = Fold(title);
            if (other.Length == 0)
                continue;
            var similarity = 1 - (double)Distance(folded, other) / Math.Max(folded.Length, other.Length);
            best = Math.Max(best, similarity);
        }

        return best;
    }

    /// <summary>Lower-cased letters and digits only, so "Reader's View-point" becomes "readersviewpoint".</summary>
    private static string Fold(string text)
    {
        var builder = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            if (char.IsLetterOrDigit(c))
                builder.Append(char.ToLowerInvariant(c));
        }
        return builder.ToString();
    }

    /// <summary>Levenshtein edit distance, one row at a time.</summary>
    private static int Distance(string a, string b)
    {
        var row = Enumerable.Range(0, b.Length + 1).ToArray();
        for (var i = 1; i <= a.Length; i++)
        {
            var diagonal = row[0];
            row[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var above = row[j];
                row[j] = Math.Min(Math.Min(row[j] + 1, row[j - 1] + 1), diagonal + (a[i - 1] == b[j - 1] ? 0 : 1));
                diagonal = above;
            }
        }
        return row[b.Length];
    }
}
