/*
 * Pins down how positioned OCR lines become a card printing. AttributionParser and
 * StripLineOcrParser pull the set code, collector number, language and title from the lines.
 * TitleAgreement decides whether an OCR title matches a catalogue name. AttributionResolution
 * queries a set/collector lookup delegate, accepts a hit only when its title agrees, and reorders
 * or promotes candidates by collector number. The resolution tests use a fake delegate that
 * records every set it is asked for, so the exact order of fallback lookups can be asserted.
 */
using SpellBookCapture.Core;
using SpellBookCapture.Core.Ocr;
using SpellBookCapture.Core.Recognizer;

namespace SpellBookCapture.Core.Tests;

public class AttributionTests
{
    /// <summary>
    /// Every candidate is an m11 nonfoil with score 0.0, so any nonzero score seen later was set by
    /// the code under test.
    /// </summary>
    private static Candidate Printing(string id, string name, string number) => new(id, name, "m11", number, ScanFinish.Nonfoil, 0.0);

    [Fact]
    public void ParserReadsSetCollectorLanguageAndTitle()
    {
        var attribution = AttributionParser.Parse(
        [
            new OcrLine("Lightning Bolt", 0.06, 0.04),
            new OcrLine("Lightning Bolt deals 3 damage to any target.", 0.70, 0.03),
            new OcrLine("C 0146", 0.93, 0.02),
            new OcrLine("M11 • EN", 0.955, 0.02),
            new OcrLine("™ & © 2010 Wizards of the Coast 99", 0.97, 0.02),
        ]);

        // The set code keeps the case OCR read ("M11"), while the language is lowercased ("EN"
        // becomes "en").
        Assert.Equal("M11", attribution.SetCode);
        Assert.Equal("0146", attribution.CollectorNumber);
        Assert.Equal("en", attribution.Language);
        Assert.Equal("Lightning Bolt", attribution.Title);
        Assert.False(attribution.IsToken);
        Assert.False(attribution.IsArtSeries);
    }

    [Fact]
    public void ParserFlagsTokensArtSeriesAndPartialNumbers()
    {
        // A T rarity letter marks a token, and the star suffix is joined to the number with the
        // space dropped ("T 0012 ★" becomes "0012★").
        var token = AttributionParser.Parse([new OcrLine("Elf Warrior", 0.05, 0.04), new OcrLine("T 0012 ★", 0.93, 0.02), new OcrLine("TMH2 • EN", 0.95, 0.02)]);
        Assert.True(token.IsToken);
        Assert.Equal("0012★", token.CollectorNumber);

        Assert.True(AttributionParser.Parse([new OcrLine("Art Series", 0.5, 0.02)]).IsArtSeries);
        // The strip form "023, blb" is read as a partial collector number.
        Assert.True(AttributionParser.Parse([new OcrLine("023, blb", 0.9, 0.02), new OcrLine("BLB • EN", 0.92, 0.02)]).CollectorNumberIsPartial);
    }

    [Fact]
    public void StripLineParserVotesAndCorrectsCollectors()
    {
        // The strip parser drops leading zeros and lowercases the language: "R 0626" plus "TDM
        // 'DE" yields set TDM, number 626, language de.
        var era3 = StripLineOcrParser.Parse([new OcrLine("R 0626", 0.9, 0.02), new OcrLine("TDM 'DE", 0.92, 0.02)]);
        Assert.Equal(new StripLineOcrParser.StripRead("TDM", "626", "de"), era3);

        // When a "126/003" line is present, its leading 126 wins over the rarity line's 279; on
        // its own, "u 0O279" yields 279, with the letter O read as a zero.
        Assert.Equal("126", StripLineOcrParser.Parse([new OcrLine("126/003", 0.9, 0.02), new OcrLine("U 0O279", 0.92, 0.02)]).CollectorNumber);
        Assert.Equal("279", StripLineOcrParser.Parse([new OcrLine("u 0O279", 0.92, 0.02)]).CollectorNumber);
        // Digit-like letters count in either case: an 'l' in the uppercased wrapped header, a 'z' on a rarity line.
        Assert.Equal("146", StripLineOcrParser.Parse([new OcrLine("R 0l46", 0.9, 0.02), new OcrLine("M11 · EN", 0.92, 0.02)]).CollectorNumber);
        Assert.Equal("225", StripLineOcrParser.Parse([new OcrLine("r 02z5", 0.92, 0.02)]).CollectorNumber);
        // CorrectCollector strips a leading rarity letter and leading zeros; input that is all
        // zeros or a lone digit yields null.
        Assert.Equal("271", StripLineOcrParser.CorrectCollector("R0271"));
        Assert.Null(StripLineOcrParser.CorrectCollector("000"));
        Assert.Null(StripLineOcrParser.CorrectCollector("7"));
    }

    [Fact]
    public void CollectorNumbersNormalizeForLookup()
    {
        // Normalisation trims and strips leading zeros but keeps a single "0" when the input is
        // all zeros.
        Assert.Equal("103", AttributionParser.NormalizeCollectorNumber(" 0103 "));
        Assert.Equal("0", AttributionParser.NormalizeCollectorNumber("000"));
        // The lookup tries the number with its suffix first, then the bare number.
        Assert.Equal(["103★", "103"], AttributionParser.NormalizedCollectorLookupCandidates("0103★"));
        // A dagger suffix implies foil; plain digits give no finish (null).
        Assert.Equal(ScanFinish.Foil, AttributionParser.FinishFromCollector("12†"));
        Assert.Null(AttributionParser.FinishFromCollector("12"));
    }

    [Fact]
    public void TitlesAgreeWithOneSlipPerWord()
    {
        // Each word may differ by one character, so "Lightn1ng Bolt" matches "Lightning Bolt" but
        // not "Lightning Helix". Case and punctuation are ignored.
        Assert.True(TitleAgreement.TitlesAgree("Lightn1ng Bolt", "Lightning Bolt"));
        Assert.False(TitleAgreement.TitlesAgree("Lightn1ng Bolt", "Lightning Helix"));
        Assert.True(TitleAgreement.TitlesAgree("LIGHTNING-BOLT!", "Lightning Bolt"));
        // A name matching a leading word of the OCR title ("Elf" in "Elf Warrior") agrees, as does
        // one face of a split card ("Ice" in "Fire // Ice").
        Assert.True(TitleAgreement.TitlesAgree("Elf Warrior", "Elf"));
        Assert.False(TitleAgreement.TitlesAgree("Goblin", "Ox"));
        Assert.True(TitleAgreement.TitlesAgree("Ice", "Fire // Ice"));
        Assert.False(TitleAgreement.HasComparableWords("Elf Ox"));
        Assert.False(TitleAgreement.HasComparableWords(null));
        // "Ox" has no comparable words, so it can't contradict anything and counts as agreeing.
        // One agreeing candidate among several is enough, but a lone comparable candidate that
        // disagrees fails.
        Assert.True(TitleAgreement.TitlesAgreeAcrossCandidates(["Ox"], "Counterspell"));
        Assert.True(TitleAgreement.TitlesAgreeAcrossCandidates(["Shock", "Counterspel"], "Counterspell"));
        Assert.False(TitleAgreement.TitlesAgreeAcrossCandidates(["Shock"], "Counterspell"));
    }

    [Fact]
    public async Task ResolveSetCollectorGatesOnTitleAndTriesTheTokenSet()
    {
        var asked = new List<string>();
        // The fake lookup records each set it is asked for and answers only m11 (Lightning Bolt)
        // and Tmh2 (Elemental).
        AttributionResolution.ResolveSetCollectorDelegate resolve = (set, number, _, _) =>
        {
            asked.Add(set);
            IReadOnlyList<Candidate> hits = set switch
            {
                "m11" => [Printing("bolt", "Lightning Bolt", number)],
                "Tmh2" => [Printing("elemental", "Elemental", number)],
                _ => [],
            };
            return Task.FromResult(hits);
        };

        var hit = await AttributionResolution.ResolveSetCollector(
            new CardAttribution { SetCode = "m11", CollectorNumber = "146" }, ScanFinish.Nonfoil, ["Lightning Bolt"], resolve);
        Assert.Equal("bolt", hit.Matched![0].ScryfallId);

        // A hit whose name disagrees with the OCR titles is not accepted. The resolver then tries
        // the T-prefixed token set and keeps the rejected hit only as FirstQueryHit.
        var misread = await AttributionResolution.ResolveSetCollector(
            new CardAttribution { SetCode = "m11", CollectorNumber = "146" }, ScanFinish.Nonfoil, ["Counterspell"], resolve);
        Assert.Null(misread.Matched);
        Assert.Equal("bolt", misread.FirstQueryHit!.ScryfallId);
        // Trace: the first call asked m11 once; the second asked m11 and then Tm11. So "T" is
        // prefixed to the set code exactly as given.
        Assert.Equal(["m11", "m11", "Tm11"], asked);

        // For a token attribution the T-prefixed set, Tmh2, is queried, and it yields the
        // Elemental.
        var token = await AttributionResolution.ResolveSetCollector(
            new CardAttribution { SetCode = "mh2", CollectorNumber = "12", IsToken = true }, ScanFinish.Nonfoil, ["Elemental"], resolve);
        Assert.Equal("elemental", token.Matched![0].ScryfallId);

        // ResolveSideways reads the card at the given quarter-turn counts through the OCR
        // delegate. Only the 3-turn read carries a set and number, so the match comes from that
        // read.
        var sideways = await AttributionResolution.ResolveSideways(ScanFinish.Nonfoil, [1, 3],
            turns => Task.FromResult(turns == 3 ? new CardAttribution { SetCode = "m11", CollectorNumber = "146", Title = "Lightning Bolt" } : new CardAttribution()),
            resolve);
        Assert.Equal("bolt", sideways!.Value.Matched[0].ScryfallId);
    }

    [Fact]
    public void CollectorMatchesFloatAndTheSolePinnedOneIsPromoted()
    {
        IReadOnlyList<Candidate> list = [Printing("a", "Llanowar Elves", "1"), Printing("b", "Lightning Bolt", "146"), Printing("c", "Shock", "1460")];
        // Once the star and leading zero are normalised away, "0146★" matches b exactly and b
        // moves first, with a and c left in input order. With prefix matching off, "146x" matches
        // nothing, so the input order comes back unchanged.
        Assert.Equal(["b", "a", "c"], AttributionResolution.FloatCollectorMatches(list, "0146★").Select(c => c.ScryfallId));
        Assert.Equal(["c", "a", "b"], AttributionResolution.FloatCollectorMatches([list[2], list[0], list[1]], "146x", allowPrefixMatch: false).Select(c => c.ScryfallId));

        // Only the sole exact collector match whose title agrees is raised to
        // CollectorPinnedScore. A disagreeing title ("Shock") or one with no comparable words
        // ("Ox") leaves its score at 0.0.
        var promoted = AttributionResolution.PromoteCollectorPinnedMatch(list, "146", "Lightning Bolt");
        Assert.Equal(AttributionResolution.CollectorPinnedScore, promoted[1].Score);
        Assert.Equal(0.0, AttributionResolution.PromoteCollectorPinnedMatch(list, "146", "Shock")[1].Score);
        Assert.Equal(0.0, AttributionResolution.PromoteCollectorPinnedMatch(list, "146", "Ox")[1].Score);
    }

    [Fact]
    public void ManualSearchQuerySplitsTrailingSetAndNumber()
    {
        // A trailing set code is lowercased and split off, along with a trailing number when
        // present. A last word that isn't read as a set code ("Wishes") stays in the name, and
        // whitespace-only input yields null.
        Assert.Equal(new ManualCardSearchQuery("Lightning Bolt", "m11", "146"), ManualSearchQueryParser.Parse("Lightning Bolt M11 146"));
        Assert.Equal(new ManualCardSearchQuery("Counterspell", "dmr"), ManualSearchQueryParser.Parse("Counterspell DMR"));
        Assert.Equal(new ManualCardSearchQuery("Wish"), ManualSearchQueryParser.Parse(" Wish "));
        Assert.Equal(new ManualCardSearchQuery("Three Wishes"), ManualSearchQueryParser.Parse("Three Wishes"));
        Assert.Null(ManualSearchQueryParser.Parse("   "));
    }
}
