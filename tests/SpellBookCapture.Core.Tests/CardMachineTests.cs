/*
 * Exercises the per-card state machine that carries one scan from recognition through review to a
 * final state, along with Recognition.DecideDisposition and the price fallback on Candidate.
 * CardMachine.Transition maps a state, a context and an event to a new CardTransition. Run folds
 * events starting from the initial state for scan-1, while several tests call Transition directly
 * from a chosen state to reach cases Run can't. Candidates come from Card, whose fixed prices make
 * a finish change visible in EffectivePriceUsd.
 */
using SpellBookCapture.Core;

namespace SpellBookCapture.Core.Tests;

public class CardMachineTests
{
    /// <summary>
    /// The defaults are nonfoil price 1.0 and foil price 3.0, so switching a candidate to foil
    /// moves EffectivePriceUsd from 1.0 to 3.0; the method is internal so other test classes can
    /// reuse it.
    /// </summary>
    internal static Candidate Card(string id, double score, ScanFinish finish = ScanFinish.Nonfoil, double? usd = 1.0, double? usdFoil = 3.0) =>
        new(id, "Card " + id, "m11", "146", finish, score, Usd: usd, UsdFoil: usdFoil, Rarity: "common");

    private static CardTransition Run(params CardEvent[] events)
    {
        var t = CardMachine.Initial(new CardInput("scan-1"));
        foreach (var e in events)
        {
            t = CardMachine.Transition(t.State, t.Context, e);
        }

        return t;
    }

    [Fact]
    public void RecognitionRoutesByDisposition()
    {
        // A single candidate scoring 1.0 is auto-confirmed and chosen. Two close scores (0.95 and
        // 0.93) go to review with nothing chosen, and no candidates at all is Unresolved.
        var auto = Run(new Recognized([Card("a", 1.0)]));
        Assert.Equal(CardState.AutoConfirmed, auto.State);
        Assert.Equal("a", auto.Context.Chosen!.ScryfallId);

        var close = Run(new Recognized([Card("a", 0.95), Card("b", 0.93)]));
        Assert.Equal(CardState.NeedsReview, close.State);
        Assert.Null(close.Context.Chosen);

        Assert.Equal(CardState.Unresolved, Run(new Recognized([])).State);
        // After RotateAndReanalyze the card is Recognizing again, and Skip has no effect in that
        // state.
        Assert.Equal(CardState.Recognizing, Run(new RotateAndReanalyze(), new Skip()).State);
    }

    [Fact]
    public void ConfirmReviewAndUnconfirm()
    {
        var review = Run(new Recognized([Card("a", 0.5)]));
        // Confirming a candidate also sets UserTouchedFinish.
        var confirmed = CardMachine.Transition(review.State, review.Context, new Confirm(Card("a", 0.5)));
        Assert.Equal(CardState.Confirmed, confirmed.State);
        Assert.True(confirmed.Context.UserTouchedFinish);

        var reviewed = CardMachine.Transition(confirmed.State, confirmed.Context, new MarkReviewed(true));
        Assert.Equal(CardState.Reviewed, reviewed.State);
        // MarkReviewed(false) steps back from Reviewed to Confirmed.
        Assert.Equal(CardState.Confirmed, CardMachine.Transition(reviewed.State, reviewed.Context, new MarkReviewed(false)).State);

        // Unconfirm clears both the choice and the reviewed flag and returns the card to
        // NeedsReview.
        var back = CardMachine.Transition(reviewed.State, reviewed.Context, new Unconfirm());
        Assert.Equal(CardState.NeedsReview, back.State);
        Assert.Null(back.Context.Chosen);
        Assert.False(back.Context.Reviewed);

        // An auto-confirmed card routed with no chosen match can't be marked reviewed.
        var empty = CardMachine.Transition(CardState.AutoConfirmed, CardMachine.Initial().Context, new MarkReviewed(true));
        Assert.Equal(CardState.AutoConfirmed, empty.State);
    }

    [Fact]
    public void SkipIsTerminal()
    {
        // Once a card is Skipped, even a perfect-score Confirm leaves it Skipped.
        var skipped = Run(new Recognized([Card("a", 0.5)]), new Skip());
        Assert.Equal(CardState.Skipped, skipped.State);
        Assert.Equal(CardState.Skipped, CardMachine.Transition(skipped.State, skipped.Context, new Confirm(Card("a", 1))).State);
    }

    [Fact]
    public void MultiFeedDropsCandidatesUntilSearchFindsSome()
    {
        // While in MultiFeed, an empty search result keeps the state, but any result, even one
        // scoring 0, moves the card to NeedsReview.
        var multi = Run(new DetectedMultiFeed());
        Assert.Equal(CardState.MultiFeed, multi.State);
        Assert.Equal(Disposition.MultiFeed, multi.Context.Disposition);
        Assert.Equal(CardState.MultiFeed, CardMachine.Transition(multi.State, multi.Context, new SearchResults([])).State);
        Assert.Equal(CardState.NeedsReview, CardMachine.Transition(multi.State, multi.Context, new SearchResults([Card("a", 0)])).State);
        // Only honoured before recognition.
        Assert.Equal(CardState.NeedsReview, Run(new Recognized([Card("a", 0.5)]), new DetectedMultiFeed()).State);
    }

    [Fact]
    public void FinishVariantAndAutoFoilRewriteCandidates()
    {
        // SetFinish rewrites the chosen candidate and every candidate to foil, so the price
        // becomes the foil price 3.0; the art-series variant is set on the chosen candidate.
        var auto = Run(new Recognized([Card("a", 1.0)]), new SetFinish(ScanFinish.Foil), new SetArtSeriesVariant(ArtSeriesVariant.Signature));
        Assert.Equal(ScanFinish.Foil, auto.Context.Chosen!.Finish);
        Assert.All(auto.Context.Candidates, c => Assert.Equal(ScanFinish.Foil, c.Finish));
        Assert.Equal(ArtSeriesVariant.Signature, auto.Context.Chosen.ArtSeriesVariant);
        Assert.Equal(3.0, auto.Context.Chosen.EffectivePriceUsd);

        // A nonfoil top candidate only records the score.
        var nonfoil = Run(new Recognized([Card("a", 1.0)]), new AutoFoilVerdict(0.7));
        Assert.Equal(0.7, nonfoil.Context.AutoFoilScore);
        Assert.Equal(ScanFinish.Nonfoil, nonfoil.Context.Chosen!.Finish);

        // A foil top candidate stays foil after a 0.9 verdict.
        var foil = Run(new Recognized([Card("a", 1.0, ScanFinish.Foil)]), new AutoFoilVerdict(0.9));
        Assert.Equal(ScanFinish.Foil, foil.Context.Chosen!.Finish);
    }

    [Fact]
    public void RotationWrapsAfterFourTurns()
    {
        // Rotation counts modulo 4: four turns from Unresolved bring RotationQuarterTurns back to
        // 0, and the card re-enters Recognizing.
        var t = CardMachine.Initial();
        for (var i = 0; i < 4; i++)
        {
            t = CardMachine.Transition(CardState.Unresolved, t.Context, new RotateAndReanalyze());
        }

        Assert.Equal(CardState.Recognizing, t.State);
        Assert.Equal(0, t.Context.RotationQuarterTurns);
    }

    [Fact]
    public void DecideDispositionNeedsThresholdAndGap()
    {
        // Arguments are candidates, threshold and gap. No candidates gives Unresolved. A score of
        // 0.92 meets the 0.92 threshold inclusively and is Auto, while 0.91 falls short. A lead of
        // 0.5 over the runner-up clears the 0.04 gap, but a lead of 0.01 sends the card to review.
        Assert.Equal(Disposition.Unresolved, Recognition.DecideDisposition([], 0.92, 0.04));
        Assert.Equal(Disposition.Auto, Recognition.DecideDisposition([Card("a", 0.92)], 0.92, 0.04));
        Assert.Equal(Disposition.NeedsReview, Recognition.DecideDisposition([Card("a", 0.91)], 0.92, 0.04));
        Assert.Equal(Disposition.Auto, Recognition.DecideDisposition([Card("a", 1.0), Card("b", 0.5)], 0.92, 0.04));
        Assert.Equal(Disposition.NeedsReview, Recognition.DecideDisposition([Card("a", 1.0), Card("b", 0.99)], 0.92, 0.04));
    }

    [Fact]
    public void EffectivePriceFallsBackToTheOtherFinish()
    {
        // The price for the candidate's own finish is used when present, otherwise the other
        // finish's price, and null when both are missing.
        Assert.Equal(1.0, Card("a", 1, ScanFinish.Foil, usd: 1.0, usdFoil: null).EffectivePriceUsd);
        Assert.Equal(3.0, Card("a", 1, ScanFinish.Nonfoil, usd: null, usdFoil: 3.0).EffectivePriceUsd);
        Assert.Null(Card("a", 1, usd: null, usdFoil: null).EffectivePriceUsd);
    }
}
