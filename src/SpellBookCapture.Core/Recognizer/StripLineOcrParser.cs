using System.Text.RegularExpressions;
using SpellBookCapture.Core.Ocr;

namespace SpellBookCapture.Core.Recognizer;

public static partial class StripLineOcrParser
{
    // OCR mangles the Era-3 separator: "626 · DE" can come back as "626'DE".
    // Accept every dot-like glyph as a delimiter (hyphen, dash, bullet, interpunct,
    // and the apostrophe that OCR actually produced); 1–3 chars covers "7-DE",
    // " ‑ ", "+2 DE", " - DE".
    private const string Separator = @"[\s\-–—‑•·∙*★†+«»~°©'.]{1,3}";

    [GeneratedRegex("(?<rarity>[A-Z])\\s+(?<collector>[A-Z0-9][A-Z0-9]{2,5})\\s+(?<set>[A-Z0-9]{3,5})" + Separator + "(?<lang>[A-Z]{2})\\b")]
    private static partial Regex Era3Regex();

    /// <summary>
    /// The lookahead limits the token to 3–5 characters and the body requires at least one letter,
    /// so an all-digit run such as "626" is never taken as a set code.
    /// </summary>
    [GeneratedRegex("\\b(?<set>(?=[A-Z0-9]{3,5}\\b)[A-Z0-9]*[A-Z][A-Z0-9]*)\\b" + Separator + "(?<lang>[A-Z]{2})\\b")]
    private static partial Regex SetLangRegex();
    /// <summary>
    /// The lookbehind stops a match from starting inside a longer number. "12345/003" does not
    /// match at all, rather than being read as "2345".
    /// </summary>
    [GeneratedRegex("(?<![0-9])(?<collector>[0-9]{1,4})/[0-9]{1,4}")]
    private static partial Regex SlashRegex();
    /// <summary>
    /// This is case-insensitive and runs on the raw line text, so lowercase misreads such as "r
    /// o275" still match.
    /// </summary>
    [GeneratedRegex("(?<![A-Z0-9])[CURMLPS]\\s*(?<collector>[O0-9OISZBL][O0-9OISZBL]{2,6})(?![A-Z0-9])", RegexOptions.IgnoreCase)]
    private static partial Regex RarityCollectorRegex();

    public readonly record struct StripRead(string? SetCode, string? CollectorNumber, string? Language);

    public static StripRead Parse(IReadOnlyList<OcrLine> lines)
    {
        string? set = null;
        string? language = null;
        var collectorVotes = new List<string>();
        var rarityVotes = new List<string>();

        // The strip is vertical, so an Era-3 header ("R 0626 TDM · DE") can wrap across
        // several OCR lines. Scan the joined text once for the whole header.
        string wrapped = string.Join(" ", lines.Select(l => l.Text)).ToUpperInvariant();
        // Only the first header match in the joined text is used.
        var wrapMatch = Era3Regex().Match(wrapped);
        if (wrapMatch.Success)
        {
            set ??= wrapMatch.Groups["set"].Value;
            // Languages are stored lowercase on every path, so "DE" becomes "de".
            language ??= wrapMatch.Groups["lang"].Value.ToLowerInvariant();
            var collector = CorrectCollector(wrapMatch.Groups["collector"].Value);
            if (collector is not null) collectorVotes.Add(collector);
        }

        foreach (var line in lines)
        {
            var upper = line.Text.ToUpperInvariant();

            // Era 3–5: a big set code followed by a 2-letter language on the same line.
            if (set is null)
            {
                // Once a set is known, later lines are only searched for a missing language. The
                // first set found is never replaced.
                var m = SetLangRegex().Match(upper);
                if (m.Success)
                {
                    set = m.Groups["set"].Value;
                    language ??= m.Groups["lang"].Value.ToLowerInvariant();
                }
            }
            else if (language is null)
            {
                var m = SetLangRegex().Match(upper);
                if (m.Success) language = m.Groups["lang"].Value.ToLowerInvariant();
            }

            // Era 6–8: "126/003" near the bottom of the strip.
            var slash = SlashRegex().Match(upper);
            if (slash.Success)
            {
                var collector = CorrectCollector(slash.Groups["collector"].Value);
                if (collector is not null) collectorVotes.Add(collector);
            }

            // A rarity letter followed by the collector number ("U 00279"). OCR glues the
            // rarity letter to the first digit and frequently reads digits as letters
            // ("R 0275" came back as "R O275"), so the number may hold digit-like letters.
            var rarity = RarityCollectorRegex().Match(line.Text);
            // Rarity reads go into a separate list that only decides the result when no header or
            // slash read exists.
            if (rarity.Success)
            {
                var collector = CorrectCollector(rarity.Groups["collector"].Value);
                if (collector is not null) rarityVotes.Add(collector);
            }
        }

        // The most frequent header or slash collector read, otherwise the most frequent
        // rarity + collector read.
        string? collectorNumber = Pick(collectorVotes) ?? Pick(rarityVotes);

        return new StripRead(set, collectorNumber, language);
    }

    /// <summary>
    /// Fixes OCR letters that are really digits, in either case (O→0, I/L→1, S→5, Z→2, B→8), and
    /// strips a stuck-on leading rarity letter, then pulls the collector number out of the result.
    /// The joined digits are used when there are at least three of them and at most one
    /// alphanumeric character of the token is not a digit; otherwise the longest digit run is used.
    /// Returns null when fewer than two digits remain or the number is all zeros.
    /// Leading zeros are removed.
    /// </summary>
    public static string? CorrectCollector(string token)
    {
        // The token is trimmed first so that the ^-anchored rarity strip sees the real first
        // character.
        var withoutLeadingRarity = LeadingRarityRegex().Replace(token.Trim(), string.Empty);
        var mapped = new string(withoutLeadingRarity.Select(MapDigit).ToArray());
        var digits = new string(mapped.Where(char.IsDigit).ToArray());
        var runs = DigitRunRegex().Matches(mapped).Select(m => m.Value).ToList();
        var salvaged = runs.Count == 0 ? string.Empty : runs.OrderByDescending(r => r.Length).First();
        var lettersAndDigits = mapped.Count(char.IsLetterOrDigit);
        // Accept the joined digits when they are dense enough; otherwise fall back to the
        // longest digit run.
        var candidate = digits.Length >= 3 && digits.Length >= lettersAndDigits - 1
            ? digits
            : salvaged;
        // A lone digit is rejected. An all-zero candidate trims to empty and also returns null.
        if (candidate.Length < 2) return null;
        var stripped = candidate.TrimStart('0');
        return stripped.Length > 0 ? stripped : null;
    }

    private static char MapDigit(char c) => char.ToUpperInvariant(c) switch
    {
        'O' => '0',
        'I' or 'L' => '1',
        'S' => '5',
        'Z' => '2',
        'B' => '8',
        _ => c
    };

    /// <summary>
    /// Ties in count go to the shorter reading. Among equal lengths the earliest vote wins, because
    /// GroupBy keeps first-seen order and the sorts are stable.
    /// </summary>
    private static string? Pick(List<string> votes) =>
        votes.Count == 0 ? null : votes.GroupBy(v => v).OrderByDescending(g => g.Count()).ThenBy(g => g.Key.Length).First().Key;

    // OCR sometimes glues the rarity letter to the number ("R0271").
    [GeneratedRegex("^[CURMLPS](?=[O0-9oISZBl])")]
    private static partial Regex LeadingRarityRegex();
    [GeneratedRegex("[0-9]+")]
    private static partial Regex DigitRunRegex();
}
