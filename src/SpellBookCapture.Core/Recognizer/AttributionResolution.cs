using SpellBookCapture.Core.Ocr;

namespace SpellBookCapture.Core.Recognizer;

/// <summary>
/// The set-and-collector resolution and sideways attribution rescue: <see cref="ResolveSetCollector"/> queries a
/// card's printed identity (the set/collector plus the title-agreement gate), while <see cref="ResolveSideways"/>
/// re-reads a card's attribution strip at other rotations.
/// </summary>
public static class AttributionResolution
{
    /// <summary>Reads a card attribution (OCR of the strip at the given rotation).</summary>
    public delegate Task<CardAttribution> ReadAtDelegate(int quarterTurns);

    /// <summary>Resolves a set and collector number to matching candidates against Scryfall.</summary>
    public delegate Task<IReadOnlyList<Candidate>> ResolveSetCollectorDelegate(
        string setCode, string collectorNumber, ScanFinish finish, string? language);

    /// <summary>The score given to a candidate pinned by its exact collector number and an agreeing title.</summary>
    public const double CollectorPinnedScore = 0.95;

    /// <summary>From this many candidates on, no candidate is promoted by its collector number.</summary>
    public const int CollectorPinnedCompleteMax = 40;

    /// <summary>Resolves a set + collector number, rejecting a match whose name disagrees with the OCR'd title.
    /// Returns the matched candidates (null if none) plus the first query's top candidate (for the diagnostic
    /// overlay).</summary>
    public static async Task<(IReadOnlyList<Candidate>? Matched, Candidate? FirstQueryHit)> ResolveSetCollector(
        CardAttribution attribution, ScanFinish finish, IReadOnlyList<string> titleCandidates,
        ResolveSetCollectorDelegate resolve)
    {
        if (attribution.SetCode is not { } setCode || attribution.CollectorNumber is not { } collectorNumber)
        {
            return (null, null);
        }

        // The token flag decides whether the T-prefixed token set is tried before the printed set code.
        var setCodeUpper = setCode.ToUpperInvariant();
        // A code that already starts with T gets no token variant, so "TMH2" is never prefixed
        // again.
        var tokenSet = setCodeUpper.StartsWith('T') ? null : $"T{setCode}";
        // Token reads query the token set first; other reads fall back to it only after the
        // printed set.
        var querySets = (attribution.IsToken ? new[] { tokenSet, setCode } : new[] { setCode, tokenSet })
            .Where(static s => s is not null).Select(static s => s!).ToList();

        Candidate? firstHit = null;
        foreach (var querySet in querySets)
        {
            var matches = await resolve(querySet, collectorNumber, finish, attribution.Language);
            if (matches.Count is 0)
            {
                continue;
            }

            // The first non-empty query's top hit is reported even when its title disagrees.
            firstHit ??= matches[0];

            if (TitleAgreement.TitlesAgreeAcrossCandidates(titleCandidates, matches[0].Name))
            {
                return (matches, firstHit);
            }

            // When a token's token-set hit disagrees on title, the printed set is not tried, so a
            // token never resolves to a regular card with the same number.
            if (attribution.IsToken && tokenSet is not null
                && querySet.Equals(tokenSet, StringComparison.OrdinalIgnoreCase))
            {
                return (null, firstHit);
            }
        }

        return (null, firstHit);
    }

    /// <summary>Moves the candidates whose collector number matches the printed one to the front, keeping the
    /// rest behind them. Nothing moves when none or all of them match.</summary>
    public static IReadOnlyList<Candidate> FloatCollectorMatches(
        IReadOnlyList<Candidate> candidates, string? collectorNumber, bool allowPrefixMatch = false)
    {
        if (collectorNumber is not { } number)
        {
            return candidates;
        }

        // Markers are removed before normalizing so "007★" compares as "7".
        var target = AttributionParser.NormalizeCollectorNumber(
            new string(number.Where(c => c is not '★' and not '†').ToArray()));
        if (target.Length is 0)
        {
            return candidates;
        }

        var matched = CollectorMatches(candidates, target, allowPrefixMatch);
        // Floating when every candidate matches would change nothing.
        if (matched.Count is 0 || matched.Count == candidates.Count)
        {
            return candidates;
        }

        var matchedIds = matched.Select(static c => c.ScryfallId).ToHashSet();
        return matched.Concat(candidates.Where(c => !matchedIds.Contains(c.ScryfallId))).ToList();
    }

    /// <summary>Raises the exact collector-number candidate to <see cref="CollectorPinnedScore"/> when it is the
    /// sole match and its name agrees with the OCR'd title. Long result lists stay unpromoted.</summary>
    public static IReadOnlyList<Candidate> PromoteCollectorPinnedMatch(
        IReadOnlyList<Candidate> candidates, string? collectorNumber, string? ocrTitle,
        bool allowPrefixMatch = false)
    {
        // Empty lists, lists of 40 or more candidates and a missing number are returned untouched.
        if (candidates.Count is 0 || candidates.Count >= CollectorPinnedCompleteMax || collectorNumber is not { } number)
        {
            return candidates;
        }

        var target = AttributionParser.NormalizeCollectorNumber(
            new string(number.Where(c => c is not '★' and not '†').ToArray()));
        if (target.Length is 0)
        {
            return candidates;
        }

        var pinned = CollectorMatches(candidates, target, allowPrefixMatch);
        // Promotion needs exactly one match; two printings sharing the number stay unpromoted.
        if (pinned.Count != 1)
        {
            return candidates;
        }

        // A title without comparable words cannot confirm the pin, so nothing is promoted.
        if (!TitleAgreement.HasComparableWords(ocrTitle) || !TitleAgreement.TitlesAgree(ocrTitle!, pinned[0].Name))
        {
            return candidates;
        }

        return candidates
            .Select(c => c.ScryfallId == pinned[0].ScryfallId ? c with { Score = CollectorPinnedScore } : c)
            .ToList();
    }

    /// <summary>The shared half of both collector-number passes: the exact normalized match, plus — when asked
    /// and no exact match exists — a printed number that is the target followed by one more character.</summary>
    private static List<Candidate> CollectorMatches(
        IReadOnlyList<Candidate> candidates, string target, bool allowPrefixMatch)
    {
        var exact = candidates.Where(c => AttributionParser.NormalizeCollectorNumber(c.CollectorNumber) == target).ToList();
        // The prefix fallback runs only when no exact match exists.
        if (exact.Count > 0 || !allowPrefixMatch)
        {
            return exact;
        }

        return candidates.Where(c =>
        {
            var printed = AttributionParser.NormalizeCollectorNumber(c.CollectorNumber);
            // Prefix matching allows exactly one extra trailing character: target "12" accepts
            // "12a" or "123" but not "1234".
            return printed.StartsWith(target, StringComparison.Ordinal)
                   && printed.Length == target.Length + 1;
        }).ToList();
    }

    /// <summary>Re-reads the crop at each quarter-turn in turn, returning the first orientation that yields a
    /// set-plus-collector query whose name agrees with that orientation's own title alongside its resolved
    /// candidates, or <c>null</c> if none do.</summary>
    public static async Task<(IReadOnlyList<Candidate> Matched, CardAttribution Attribution)?> ResolveSideways(
        ScanFinish finish, IReadOnlyList<int> turns,
        ReadAtDelegate readAt, ResolveSetCollectorDelegate resolve)
    {
        // Turns are tried in the given order and the first orientation whose own title agrees
        // wins; later turns are not read.
        foreach (var quarterTurns in turns)
        {
            var attribution = await readAt(quarterTurns);

            var titles = new List<string>();
            if (!string.IsNullOrEmpty(attribution.Title))
            {
                titles.Add(attribution.Title);
            }

            titles.AddRange(attribution.TitleAlternatives);

            var (matched, _) = await ResolveSetCollector(attribution, finish, titles, resolve);
            if (matched is not null)
            {
                return (matched, attribution);
            }
        }

        return null;
    }

    /// <summary>Quarter-turn rotations that re-read the crop when the card was read at the wrong orientation.</summary>
    public static readonly IReadOnlyList<int> SidewaysRetryQuarterTurns = [1];
}
