/*
 * Runs a state machine for one scanned card. It holds no state of its own: Initial gives the
 * starting Prepping state and context, and Transition takes a state, a context and an event and
 * returns the next pair. Callers must feed each returned pair into the next Transition call. Each
 * state has a handler that matches on the event and builds a new context through the Apply helpers
 * with record with-expressions, so an earlier context is never changed. Any event a handler does
 * not match goes to NoOp, which returns the same state and context.
 */
namespace SpellBookCapture.Core;

public static class CardMachine
{
    // Per-card start: (Prepping, initialContext). Defaults: AutoThreshold 0.92, GapMin 0.04.
    public static CardTransition Initial(CardInput? input = null) => new(
        CardState.Prepping,
        new CardContext
        {
            ScanId = input?.ScanId ?? "",
            Candidates = Array.Empty<Candidate>(),
            Chosen = null,
            Disposition = Disposition.Unresolved,
            AutoThreshold = input?.AutoThreshold ?? 0.92,
            GapMin = input?.GapMin ?? 0.04,
            AutoFoilScore = null,
            Reviewed = false,
            RotationQuarterTurns = 0,
            IsArtSeries = false,
            UserTouchedFinish = false
        });

    /// <summary>
    /// Dispatches on state alone; AutoConfirmed and Confirmed share one handler, which is passed
    /// the state to stay in. Skipped and any unlisted state ignore every event, so Skipped is
    /// terminal.
    /// </summary>
    public static CardTransition Transition(CardState state, CardContext context, CardEvent @event) =>
        state switch
        {
            CardState.Prepping => Prepping(context, @event),
            CardState.Recognizing => Recognizing(context, @event),
            CardState.AutoConfirmed => ConfirmedLike(CardState.AutoConfirmed, context, @event),
            CardState.NeedsReview => NeedsReview(context, @event),
            CardState.Unresolved => Unresolved(context, @event),
            CardState.MultiFeed => MultiFeed(context, @event),
            CardState.Confirmed => ConfirmedLike(CardState.Confirmed, context, @event),
            CardState.Reviewed => Reviewed(context, @event),
            CardState.Skipped => NoOp(state, context),
            _ => NoOp(state, context)
        };

    /// <summary>
    /// From Prepping a card can be flagged as a multi-feed, receive recognition results directly,
    /// or be rotated. Rotating moves it to Recognizing, where it waits for the next Recognized
    /// event.
    /// </summary>
    private static CardTransition Prepping(CardContext context, CardEvent @event) => @event switch
    {
        DetectedMultiFeed => new CardTransition(CardState.MultiFeed, ApplyMultiFeed(context)),
        Recognized r => RouteRecognized(r, context),
        RotateAndReanalyze => new CardTransition(CardState.Recognizing, BumpRotation(context)),
        _ => NoOp(CardState.Prepping, context)
    };

    /// <summary>
    /// Only a Recognized event leaves this state; every other event, including another rotation, is
    /// ignored here.
    /// </summary>
    private static CardTransition Recognizing(CardContext context, CardEvent @event) =>
        @event is Recognized r
            ? RouteRecognized(r, context)
            : NoOp(CardState.Recognizing, context);

    /// <summary>
    /// Edits to finish, variant or auto-foil score keep the card in its current confirmed state.
    /// </summary>
    private static CardTransition ConfirmedLike(CardState self, CardContext context, CardEvent @event)
    {
        switch (@event)
        {
            case Unconfirm:
                return new CardTransition(CardState.NeedsReview, ApplyUnconfirm(context));
            case SetFinish f:
                return NoOp(self, ApplySetFinish(context, f.Finish));
            case SetArtSeriesVariant v:
                return NoOp(self, ApplySetVariant(context, v.Variant));
            // Without a chosen candidate, MarkReviewed(true) falls through to the default and the
            // state does not change.
            case MarkReviewed { Value: true } when context.Chosen is not null:
                return new CardTransition(CardState.Reviewed, context with { Reviewed = true });
            case AutoFoilVerdict a:
                return NoOp(self, ApplyAutoFoil(context, a.Score));
            default:
                return NoOp(self, context);
        }
    }

    /// <summary>
    /// SearchResults here replaces the candidate list but stays in NeedsReview; only Confirm leaves
    /// with a chosen card, and it stores the event's candidate as given.
    /// </summary>
    private static CardTransition NeedsReview(CardContext context, CardEvent @event) => @event switch
    {
        Confirm c => new CardTransition(CardState.Confirmed, ApplyConfirm(context, c.Candidate)),
        SetFinish f => NoOp(CardState.NeedsReview, ApplySetFinish(context, f.Finish)),
        SetArtSeriesVariant v => NoOp(CardState.NeedsReview, ApplySetVariant(context, v.Variant)),
        SearchResults s => NoOp(CardState.NeedsReview, ApplySearchResults(context, s.Candidates)),
        RotateAndReanalyze => new CardTransition(CardState.Recognizing, BumpRotation(context)),
        AutoFoilVerdict a => NoOp(CardState.NeedsReview, ApplyAutoFoil(context, a.Score)),
        Skip => new CardTransition(CardState.Skipped, context),
        _ => NoOp(CardState.NeedsReview, context)
    };

    /// <summary>
    /// A search with at least one candidate moves the card to NeedsReview. Otherwise the results
    /// are still stored and the card stays Unresolved.
    /// </summary>
    private static CardTransition Unresolved(CardContext context, CardEvent @event) => @event switch
    {
        SearchResults s when s.Candidates is { Count: > 0 } =>
            new CardTransition(CardState.NeedsReview, ApplySearchResults(context, s.Candidates)),
        SearchResults s =>
            NoOp(CardState.Unresolved, ApplySearchResults(context, s.Candidates)),
        RotateAndReanalyze => new CardTransition(CardState.Recognizing, BumpRotation(context)),
        Skip => new CardTransition(CardState.Skipped, context),
        _ => NoOp(CardState.Unresolved, context)
    };

    /// <summary>
    /// Follows the same rules as Unresolved, except that a search with no candidates leaves the
    /// card in MultiFeed.
    /// </summary>
    private static CardTransition MultiFeed(CardContext context, CardEvent @event) => @event switch
    {
        SearchResults s when s.Candidates is { Count: > 0 } =>
            new CardTransition(CardState.NeedsReview, ApplySearchResults(context, s.Candidates)),
        SearchResults s =>
            NoOp(CardState.MultiFeed, ApplySearchResults(context, s.Candidates)),
        RotateAndReanalyze => new CardTransition(CardState.Recognizing, BumpRotation(context)),
        Skip => new CardTransition(CardState.Skipped, context),
        _ => NoOp(CardState.MultiFeed, context)
    };

    // Clearing the reviewed mark returns to Confirmed; other events act as on a confirmed card.
    private static CardTransition Reviewed(CardContext context, CardEvent @event)
    {
        // There is no MarkReviewed(true) case, so that event falls to the default and changes
        // nothing. Clearing the mark goes to Confirmed even if the card was AutoConfirmed before
        // it was reviewed.
        switch (@event)
        {
            case MarkReviewed { Value: false }:
                return new CardTransition(CardState.Confirmed, context with { Reviewed = false });
            case Unconfirm:
                return new CardTransition(CardState.NeedsReview, ApplyUnconfirm(context));
            case SetFinish f:
                return NoOp(CardState.Reviewed, ApplySetFinish(context, f.Finish));
            case SetArtSeriesVariant v:
                return NoOp(CardState.Reviewed, ApplySetVariant(context, v.Variant));
            case AutoFoilVerdict a:
                return NoOp(CardState.Reviewed, ApplyAutoFoil(context, a.Score));
            default:
                return NoOp(CardState.Reviewed, context);
        }
    }

    /// <summary>
    /// Any disposition other than Auto or Unresolved, such as Review, routes to NeedsReview.
    /// </summary>
    private static CardTransition RouteRecognized(Recognized recognized, CardContext context)
    {
        var ctx = ApplyRecognition(recognized, context);
        return ctx.Disposition switch
        {
            Disposition.Auto => new CardTransition(CardState.AutoConfirmed, ctx),
            Disposition.Unresolved => new CardTransition(CardState.Unresolved, ctx),
            _ => new CardTransition(CardState.NeedsReview, ctx)
        };
    }

    private static CardContext ApplyRecognition(Recognized recognized, CardContext context)
    {
        // The thresholds come from the context, so values passed to Initial decide how every
        // recognition of this card is classified.
        var disposition = Recognition.DecideDisposition(recognized.Candidates, context.AutoThreshold, context.GapMin);
        // Auto-Confirmed prefills the chosen candidate; otherwise it stays null to await the user.
        var chosen = disposition == Disposition.Auto && recognized.Candidates.Count > 0
            ? recognized.Candidates[0]
            : null;
        // Explicit override, else top candidate's art-series bit, else the card's existing flag.
        var artSeries = recognized.IsArtSeries
            ?? (recognized.Candidates.Count > 0 ? recognized.Candidates[0].IsArtSeries : context.IsArtSeries);
        // The whole candidate list is replaced. Because Chosen is reset here too, a new
        // recognition after a rotation discards any earlier choice unless the new result is Auto.
        return context with
        {
            Candidates = recognized.Candidates,
            Disposition = disposition,
            Chosen = chosen,
            IsArtSeries = artSeries
        };
    }

    /// <summary>
    /// Clears the candidates and the choice so that nothing from a prior recognition survives into
    /// the multi-feed state.
    /// </summary>
    private static CardContext ApplyMultiFeed(CardContext context) => context with
    {
        Candidates = Array.Empty<Candidate>(),
        Chosen = null,
        Disposition = Disposition.MultiFeed
    };

    /// <summary>
    /// A user confirmation also sets UserTouchedFinish, even when the finish itself was not
    /// changed.
    /// </summary>
    private static CardContext ApplyConfirm(CardContext context, Candidate candidate) =>
        context with { Chosen = candidate, UserTouchedFinish = true };

    /// <summary>
    /// Keeps the candidate list so the user can pick again from NeedsReview; the reviewed mark is
    /// dropped with the choice.
    /// </summary>
    private static CardContext ApplyUnconfirm(CardContext context) =>
        context with { Chosen = null, Reviewed = false };

    /// <summary>
    /// The finish is applied to every candidate as well as the chosen one, so a later Confirm of
    /// any candidate carries the user's finish.
    /// </summary>
    private static CardContext ApplySetFinish(CardContext context, ScanFinish finish)
    {
        return context with
        {
            Chosen = context.Chosen is null ? null : context.Chosen with { Finish = finish },
            Candidates = WithFinish(context.Candidates, finish),
            UserTouchedFinish = true
        };
    }

    /// <summary>
    /// Unlike ApplySetFinish, this leaves UserTouchedFinish unchanged.
    /// </summary>
    private static CardContext ApplySetVariant(CardContext context, ArtSeriesVariant variant) => context with
    {
        Chosen = context.Chosen is null ? null : context.Chosen with { ArtSeriesVariant = variant },
        Candidates = WithVariant(context.Candidates, variant)
    };

    /// <summary>
    /// Wraps at four quarter turns; for example, 3 becomes (3 + 1) % 4 = 0.
    /// </summary>
    private static CardContext BumpRotation(CardContext context) =>
        context with { RotationQuarterTurns = (context.RotationQuarterTurns + 1) % 4 };

    /// <summary>
    /// Only the candidate list changes; Chosen and Disposition are kept, and the caller decides
    /// whether the state moves.
    /// </summary>
    private static CardContext ApplySearchResults(CardContext context, IReadOnlyList<Candidate> candidates) =>
        context with { Candidates = candidates };

    // A nonfoil top candidate only records the score; otherwise all candidates and the
    // chosen one are switched to foil.
    private static CardContext ApplyAutoFoil(CardContext context, double score)
    {
        // Only the first candidate is checked. With an empty list the foil branch runs, which
        // stores the score and leaves the list empty.
        if (context.Candidates.Count > 0 && context.Candidates[0].Finish == ScanFinish.Nonfoil)
        {
            return context with { AutoFoilScore = score };
        }

        return context with
        {
            Candidates = WithFinish(context.Candidates, ScanFinish.Foil),
            Chosen = context.Chosen is null ? null : context.Chosen with { Finish = ScanFinish.Foil },
            AutoFoilScore = score
        };
    }

    /// <summary>
    /// Builds a new list of copied records, so the list held by an earlier context is left as it
    /// was.
    /// </summary>
    private static IReadOnlyList<Candidate> WithFinish(IReadOnlyList<Candidate> candidates, ScanFinish finish) =>
        candidates.Select(c => c with { Finish = finish }).ToList();

    private static IReadOnlyList<Candidate> WithVariant(IReadOnlyList<Candidate> candidates, ArtSeriesVariant variant) =>
        candidates.Select(c => c with { ArtSeriesVariant = variant }).ToList();

    // Events without a defined transition for the current state are explicit no-op self-loops,
    // so unexhaustive behavior lives here rather than in error paths.
    private static CardTransition NoOp(CardState state, CardContext context) => new(state, context);
}
