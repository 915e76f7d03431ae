using SpellBookCapture.Core.Ocr;

namespace SpellBookCapture.Core.Recognizer;

/// <summary>
/// Decides whether an OCR'd title and a printing's name are the same card. A comparable word is a
/// run of four or more letters; case and punctuation don't count, and each word may carry one OCR slip.
/// </summary>
public static class TitleAgreement
{
    public static bool HasComparableWords(string? text) =>
        !string.IsNullOrWhiteSpace(text) && ComparableWords(text).Count > 0;

    /// <summary>
    /// More than half of the name's comparable words must be matched by an OCR word. A name with none
    /// agrees when its letters stand in the title; "A // B" agrees when either face does.
    /// </summary>
    public static bool TitlesAgree(string ocrTitle, string cardName)
    {
        var faces = cardName.Split("//", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (faces.Length > 1)
        {
            return faces.Any(face => TitlesAgree(ocrTitle, face));
        }

        var nameWords = ComparableWords(cardName);
        if (nameWords.Count == 0)
        {
            var letters = Letters(cardName);
            return letters.Length > 0 && Letters(ocrTitle).Contains(letters, StringComparison.Ordinal);
        }

        var ocrWords = Words(ocrTitle);
        var matched = nameWords.Count(word => ocrWords.Any(ocr => WithinOneEdit(ocr, word)));
        return matched * 2 > nameWords.Count;
    }

    /// <summary>
    /// Titles without comparable words leave nothing to disagree with; otherwise any agreeing title passes.
    /// </summary>
    public static bool TitlesAgreeAcrossCandidates(IReadOnlyList<string> titles, string cardName) =>
        !titles.Any(HasComparableWords) || titles.Any(title => TitlesAgree(title, cardName));

    private static List<string> Words(string text) =>
        new string(text.ToLowerInvariant().Where(c => c is not '\'' and not '’').Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .ToList();

    private static List<string> ComparableWords(string text) =>
        Words(text).Where(word => word.Count(char.IsLetter) >= 4).ToList();

    private static string Letters(string text) => new(text.ToLowerInvariant().Where(char.IsLetter).ToArray());

    /// <summary>True when one substitution, insertion or deletion (or none) turns a into b.</summary>
    private static bool WithinOneEdit(string a, string b)
    {
        if (Math.Abs(a.Length - b.Length) > 1)
        {
            return false;
        }

        var i = 0;
        while (i < a.Length && i < b.Length && a[i] == b[i])
        {
            i++;
        }

        if (i == a.Length || i == b.Length)
        {
            return true;
        }

        return a.Length == b.Length ? a[(i + 1)..] == b[(i + 1)..]
            : a.Length > b.Length ? a[(i + 1)..] == b[i..]
            : a[i..] == b[(i + 1)..];
    }
}

public static class ArtSeriesMarker
{
    /// <summary>True when a line's letters, ignoring case and spaces, hold "ARTSERIES".</summary>
    public static bool SawMarker(IReadOnlyList<OcrLine> lines) =>
        lines.Any(line => new string(line.Text.Where(char.IsLetter).ToArray())
            .Contains("ARTSERIES", StringComparison.OrdinalIgnoreCase));
}
