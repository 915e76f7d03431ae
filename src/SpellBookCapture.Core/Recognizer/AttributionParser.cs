using System.Text.RegularExpressions;
using SpellBookCapture.Core.Ocr;

namespace SpellBookCapture.Core.Recognizer;

/// <summary>
/// Pulls the print-identity attribution out of the strip OCR: the set code, the collector number, the language,
/// the title and the token/art-series flags. Pure: OCR lines in, attribution out.
/// </summary>
public static partial class AttributionParser
{
    /// <summary>How close (as a fraction of the card's height) a line must sit to the set-code line to still
    /// belong to the strip.</summary>
    private const double StripProximity = 0.08;

    /// <summary>
    /// A set code is three to five capitals/digits with at least one letter, and only counts when a
    /// dash-like separator and a two-letter language code follow it, so "MH2 • EN" yields "MH2".
    /// </summary>
    [GeneratedRegex(@"\b((?=[A-Z0-9]{3,5}\b)[A-Z0-9]*[A-Z][A-Z0-9]*)\b(?=\s*[-–—‑•·∙*★†+«»~°]{1,2}\s*[A-Z]{2}\b)")]
    private static partial Regex SetCodeRegex();

    /// <summary>
    /// Matched on the upper-cased text, so the two letters are lower-cased afterwards; "— EN" gives
    /// "en".
    /// </summary>
    [GeneratedRegex(@"[-–—‑•·∙*★†+«»~°]{1,2}\s*([A-Z]{2})\b")]
    private static partial Regex LanguageRegex();

    /// <summary>
    /// A collector number: two to five digits with optional lowercase letters or a foil marker, not glued to a
    /// neighbouring letter or digit on either side.
    /// </summary>
    [GeneratedRegex(@"(?<![A-Za-z0-9])(\d{2,5}[a-z★†]*)(?![A-Za-z0-9])")]
    private static partial Regex CollectorRegex();

    /// <summary>The strip's token marker: a 'T' directly followed by the collector digits.</summary>
    [GeneratedRegex(@"(?<![A-Za-z0-9])T\s?\d{2,5}\b")]
    private static partial Regex TokenMarkerRegex();

    /// <summary>
    /// Strip lines are judged by their MidY distance to the set-code line, in fractions of card
    /// height; when no set code was found every line is accepted and all distances count as zero.
    /// </summary>
    public static CardAttribution Parse(IReadOnlyList<OcrLine> lines)
    {
        // Only the first line that matches each pattern is kept, in the order the lines arrive.
        string? setCode = null;
        string? language = null;
        double? setMidY = null;
        double? languageMidY = null;
        double? collectorMidY = null;
        foreach (var line in lines)
        {
            var text = line.Text.ToUpperInvariant();
            if (setCode is null)
            {
                var match = SetCodeRegex().Match(text);
                if (match.Success)
                {
                    setCode = match.Groups[1].Value;
                    setMidY = line.MidY;
                }
            }

            if (language is null)
            {
                var match = LanguageRegex().Match(text);
                if (match.Success)
                {
                    language = match.Groups[1].Value.ToLowerInvariant();
                    languageMidY = line.MidY;
                }
            }
        }

        string? collectorNumber = null;
        var isPartial = false;
        // The collector match closest to the set-code line wins.
        (double Distance, string Digits, double MidY, bool Glued)? bestMatch = null;
        // A foil marker read anywhere on the strip lines is appended to a collector number that lacks one.
        string? foilMarker = null;

        foreach (var line in lines)
        {
            var text = line.Text.ToUpperInvariant();
            // The Wizards disclosure line is excluded by name: its own digits would shadow the true marker.
            if (text.Contains("WIZARD") || text.Contains("COAST") || line.Text.Contains('©'))
            {
                continue;
            }

            // Lines farther than StripProximity from the set-code line are skipped, e.g. a set
            // line at 0.92 admits lines between 0.84 and 1.00.
            if (setMidY is { } sm && Math.Abs(line.MidY - sm) > StripProximity)
            {
                continue;
            }

            // The foil marker is only taken from strip lines once a set line anchors them; without
            // that anchor any line's star or dagger could be borrowed.
            if (setMidY is not null && foilMarker is null)
            {
                foilMarker = FoilMarker(line.Text);
            }

            var collector = CollectorRegex().Match(line.Text);
            if (!collector.Success)
            {
                continue;
            }

            // The collector regex runs on the original text, not the upper-cased copy, so
            // lowercase variant letters such as "123a" survive.
            var candidate = collector.Groups[1].Value;
            var end = collector.Groups[1].Index + collector.Groups[1].Length;
            // A number followed by a comma or dot may be cut short by OCR and is flagged as
            // partial.
            var glued = end < line.Text.Length && IsSuspectCollectorTerminator(line.Text[end]);
            var distance = setMidY is { } setY ? Math.Abs(line.MidY - setY) : 0d;
            // Strict less-than keeps the earliest line on a distance tie.
            if (bestMatch is null || distance < bestMatch.Value.Distance)
            {
                bestMatch = (distance, candidate, line.MidY, glued);
            }
        }

        if (bestMatch is { } best)
        {
            collectorMidY = best.MidY;
            isPartial = best.Glued;
            var number = best.Digits;
            // A marker is appended only when the number lacks one, so "123★" never becomes
            // "123★★".
            if (FinishFromCollector(number) is null && foilMarker is not null)
            {
                number += foilMarker;
            }

            collectorNumber = number;
        }

        // The strip-line parser only fills values still missing; a number taken from it is never
        // marked partial.
        if (setCode is null || collectorNumber is null)
        {
            var stripRead = StripLineOcrParser.Parse(lines);
            setCode ??= stripRead.SetCode;
            if (collectorNumber is null)
            {
                collectorNumber = stripRead.CollectorNumber;
                isPartial = false;
            }

            language ??= stripRead.Language;
        }

        var isToken = false;
        var stripAnchors = new[] { setMidY, languageMidY, collectorMidY }
            .Where(v => v.HasValue).Select(v => v!.Value).ToArray();
        // The T-prefixed marker only counts near a strip anchor, so a "T" followed by digits
        // elsewhere on the card is ignored.
        if (stripAnchors.Length != 0)
        {
            isToken = lines.Any(line =>
                stripAnchors.Any(a => Math.Abs(line.MidY - a) <= StripProximity)
                && TokenMarkerRegex().IsMatch(line.Text.ToUpperInvariant()));
        }

        // The fallback compares letters only, so "E M B L E M" or "Token." still flag a token.
        if (!isToken)
        {
            isToken = lines.Any(line =>
            {
                var letters = new string(line.Text.Where(char.IsLetter).ToArray());
                return letters.Equals("EMBLEM", StringComparison.OrdinalIgnoreCase)
                       || letters.Equals("TOKEN", StringComparison.OrdinalIgnoreCase)
                       || letters.Contains("THISEMBLEM", StringComparison.OrdinalIgnoreCase)
                       || letters.Contains("EMBLEMDEAL", StringComparison.OrdinalIgnoreCase);
            });
        }

        var artSeries = ArtSeriesMarker.SawMarker(lines);
        // Candidate title lines need a letter and at least three characters.
        var titleLines = SortTitleCandidates(
            lines.Where(l => l.Text.Any(char.IsLetter) && l.Text.Length >= 3).ToList(), setMidY);
        var title = titleLines.FirstOrDefault()?.Text;

        IReadOnlyList<string> titleAlternatives = [];
        // Alternatives are at most the next two ranked lines, kept only when within 0.18 of the
        // primary's height and not more than 0.18 closer to the strip.
        if (setMidY is { } titleSetY && titleLines.Count >= 2)
        {
            var primary = titleLines[0];
            var primaryDist = Math.Abs(primary.MidY - titleSetY);
            titleAlternatives = titleLines.Skip(1).Take(2)
                .Where(l => Math.Abs(l.MidY - primary.MidY) <= 0.18
                            && primaryDist - Math.Abs(l.MidY - titleSetY) <= 0.18)
                .Select(l => l.Text)
                .ToList();
        }

        return new CardAttribution
        {
            CollectorNumber = collectorNumber,
            CollectorNumberIsPartial = isPartial,
            SetCode = setCode,
            Language = language,
            Title = title,
            TitleAlternatives = titleAlternatives,
            IsToken = isToken,
            IsArtSeries = artSeries,
        };
    }

    /// <summary>
    /// Title candidates are ranked farthest from the set line first; with no set line, highest MidY
    /// first.
    /// </summary>
    private static List<OcrLine> SortTitleCandidates(List<OcrLine> wordy, double? setLineMidY)
    {
        if (setLineMidY is not { } setY)
        {
            return wordy.OrderByDescending(l => l.MidY).ToList();
        }

        var stripOrder = wordy.OrderByDescending(l => Math.Abs(l.MidY - setY)).ToList();
        if (stripOrder.Count < 2)
        {
            return stripOrder;
        }

        var primary = stripOrder[0];
        var primaryDist = Math.Abs(primary.MidY - setY);
        var primaryQuality = TitleLineQuality(primary.Text);
        // Look for a clearly better title line among the next few that does not sit much closer to the strip.
        (int Index, int Quality, double Distance)? better = null;
        // Only the four lines after the primary are checked, and none more than 0.18 closer to the
        // strip than it.
        for (var i = 1; i < Math.Min(stripOrder.Count, 5); i++)
        {
            var candidate = stripOrder[i];
            var candidateDist = Math.Abs(candidate.MidY - setY);
            if (primaryDist - candidateDist > 0.18)
            {
                continue;
            }

            var candidateQuality = TitleLineQuality(candidate.Text);
            // A replacement must score at least 18 and beat the primary by at least 8, so near
            // ties keep the farthest line.
            if (candidateQuality < 18 || candidateQuality < primaryQuality + 8)
            {
                continue;
            }

            // Among qualifying lines the higher score wins, then the one farther from the strip.
            if (better is null || candidateQuality > better.Value.Quality || candidateQuality == better.Value.Quality && candidateDist > better.Value.Distance)
            {
                better = (i, candidateQuality, candidateDist);
            }
        }

        if (better is { } b)
        {
            var line = stripOrder[b.Index];
            stripOrder.RemoveAt(b.Index);
            stripOrder.Insert(0, line);
        }

        return stripOrder;
    }

    /// <summary>Higher = more likely the actual printed name (letters, capitals, not a "set row + disclosure" hybrid).</summary>
    private static int TitleLineQuality(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        var normalized = new string(text.Select(ch => char.IsLetterOrDigit(ch) ? ch : ' ').ToArray());
        var words = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var letters = text.Count(char.IsLetter);
        var letterish = text.Count(char.IsLetterOrDigit);
        var wordy = words.Count(w => w.Count(char.IsLetterOrDigit) >= 4);
        var upperStart = words.Count(w => w.Length > 0 && char.IsUpper(w[0]));
        var junk = text.Count(ch => !char.IsLetterOrDigit(ch) && !char.IsWhiteSpace(ch) && ch != '\'' && ch != '-' && ch != ',' && ch != '&');
        var shortWords = words.Count(w => w.Length <= 2);

        // Example: "Lightning Bolt" scores 13 letters + 2 long words × 12 + 2 capitals × 6, plus 6
        // for any capital, giving 55.
        var quality = letters + wordy * 12 + upperStart * 6;
        if (text.Any(char.IsUpper))
        {
            quality += 6;
        }
        else if (letters > 6)
        {
            // A long all-lowercase line is usually rules text rather than a name.
            quality -= 14;
        }

        quality -= junk * 4;
        // Up to two short words are free; each extra costs 3.
        quality -= Math.Max(0, shortWords - 2) * 3;

        // Lines that are mostly digits lose 8 points.
        if (letterish > 0 && letters * 2 < letterish)
        {
            quality -= 8;
        }

        return quality;
    }

    /// <summary>The foil promise the printed collector number carries (a ★ or † marker), or <c>null</c> when it
    /// carries none.</summary>
    public static ScanFinish? FinishFromCollector(string? collectorNumber)
    {
        if (string.IsNullOrEmpty(collectorNumber) ||
            !collectorNumber.Contains('★') && !collectorNumber.Contains('†'))
        {
            return null;
        }

        return ScanFinish.Foil;
    }

    /// <summary>Normalizes a collector number for equality matching: leading zeros are stripped from the numeric
    /// part (Scryfall's own non-padded form), so a printed "0103" pairs with Scryfall's "103". A number without a
    /// leading digit is returned trimmed but otherwise unchanged.</summary>
    public static string NormalizeCollectorNumber(string raw)
    {
        var trimmed = raw.Trim();
        var index = 0;
        while (index < trimmed.Length && char.IsDigit(trimmed[index]))
        {
            index++;
        }

        if (index == 0)
        {
            return trimmed;
        }

        var digits = trimmed[..index];
        var suffix = trimmed[index..];
        // An all-zero number such as "000" becomes "0" rather than empty.
        var stripped = digits.TrimStart('0');
        if (stripped.Length == 0)
        {
            stripped = "0";
        }

        return stripped + suffix;
    }

    /// <summary>The normalized lookup values for a collector number: the number itself and, when it carries a foil
    /// marker, also the number without that marker.</summary>
    public static IReadOnlyList<string> NormalizedCollectorLookupCandidates(string raw)
    {
        var normalized = NormalizeCollectorNumber(raw);
        if (FinishFromCollector(raw) is null)
        {
            return [normalized];
        }

        // "0103★" yields "103★" and "103", so a lookup can also find the printing listed without
        // the marker.
        var plain = NormalizeCollectorNumber(new string(raw.Where(c => c != '★' && c != '†').ToArray()));
        return normalized == plain ? [normalized] : [normalized, plain];
    }

    /// <summary>Scryfall's token-searching query term.</summary>
    public static string TokenTypeQuery(string title) => $"{title} t:token";

    /// <summary>Scryfall's art-series-searching query term.</summary>
    public static string ArtSeriesQuery(string title) => $"{title} is:artseries";

    /// <summary>The foil marker a line carries (★ or †), or <c>null</c> when it carries none.</summary>
    private static string? FoilMarker(string text) =>
        text.Contains('★') ? "★" : text.Contains('†') ? "†" : null;

    /// <summary>A character right after a collector number that makes the read suspect: a comma, a period or a
    /// dot-like mark.</summary>
    private static bool IsSuspectCollectorTerminator(char c) => c is ',' or '.' or '·' or '•';
}
