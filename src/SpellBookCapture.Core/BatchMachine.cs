/*
 * Computes the next state and context of the batch workflow from the current state, the current
 * context and one event, with no side effects. Initial builds the starting Idle context from
 * optional input. Transition applies SetReplaceMode in any state, then dispatches to one handler
 * per BatchState. Each handler matches the event and returns a new BatchTransition; unmatched
 * events go to NoOp, so state and context stay as they were. The caller must feed each returned
 * context back into the next call.
 */
namespace SpellBookCapture.Core;

/// <summary>
/// Pure reducer for the streamlined batch workflow.
/// No I/O, no clock: every change enters through the events supplied by the shell.
/// </summary>
public static class BatchMachine
{
    /// <summary>
    /// Missing input falls back to prefix "E", start 1 and auto-import off. BinSerial begins at
    /// BinStart, and BinsOpened stays 0 until continuous capture begins.
    /// </summary>
    public static BatchTransition Initial(BatchInput? input = null)
    {
        string prefix = input?.BinPrefix ?? "E";
        int start = input?.BinStart ?? 1;
        BatchContext context = new()
        {
            TotalRows = 0,
            ConfirmedRows = 0,
            NeedsReviewRows = 0,
            SkippedThisIngest = 0,
            MultiFeedThisIngest = 0,
            ReplaceMode = false,
            AutoImport = input?.AutoImport ?? false,
            LastImportedSession = null,
            BinPrefix = prefix,
            BinStart = start,
            BinSerial = start,
            BinLabel = new ContinuousBin(prefix, start).Label,
            BinsOpened = 0,
        };
        return new BatchTransition(BatchState.Idle, context);
    }

    public static BatchTransition Transition(BatchState state, BatchContext context, BatchEvent @event)
    {
        // This is handled before the state dispatch, so replace mode can be toggled in every
        // state, including Importing and Exporting, without changing the state.
        if (@event is SetReplaceMode toggle)
        {
            return NoOp(state, context with { ReplaceMode = toggle.Value });
        }

        // Unknown enum values fall to NoOp, leaving state and context unchanged.
        return state switch
        {
            BatchState.Idle => Idle(context, @event),
            BatchState.IngestingBulk => IngestingBulk(context, @event),
            BatchState.IngestingLive => IngestingLive(context, @event),
            BatchState.CapturingLive => CapturingLive(context, @event),
            BatchState.CapturingExporting => CapturingExporting(context, @event),
            BatchState.Reviewing => Reviewing(context, @event),
            BatchState.Exporting => Exporting(context, @event),
            BatchState.Importing => Importing(context, @event),
            BatchState.Done => Done(context, @event),
            _ => NoOp(state, context),
        };
    }

    /// <summary>
    /// Only continuous capture rebuilds the context here; the two ingest starts carry the existing
    /// counters into their state unchanged.
    /// </summary>
    private static BatchTransition Idle(BatchContext context, BatchEvent @event) => @event switch
    {
        StartBulkIngest => new BatchTransition(BatchState.IngestingBulk, context),
        BeginLiveScan => new BatchTransition(BatchState.IngestingLive, context),
        StartContinuous => new BatchTransition(BatchState.CapturingLive, StartContinuousCtx(context)),
        _ => NoOp(BatchState.Idle, context),
    };

    /// <summary>
    /// The gate reads the event's counts because the context still holds the previous totals. For
    /// example, with auto-import on and replace off, 5 confirmed and 0 needing review go to
    /// Importing, while 1 needing review goes to Reviewing. In both cases the event's totals
    /// overwrite the context.
    /// </summary>
    private static BatchTransition IngestingBulk(BatchContext context, BatchEvent @event) => @event switch
    {
        IngestDone e when AutoImportReadyFromIngest(context, e)
            => new BatchTransition(BatchState.Importing, ApplyIngestRollups(context, e)),
        IngestDone e
            => new BatchTransition(BatchState.Reviewing, ApplyIngestRollups(context, e)),
        _ => NoOp(BatchState.IngestingBulk, context),
    };

    /// <summary>
    /// Each card updates the counts and stays in IngestingLive; EndLiveScan then checks the
    /// accumulated counts to choose Importing or Reviewing.
    /// </summary>
    private static BatchTransition IngestingLive(BatchContext context, BatchEvent @event) => @event switch
    {
        LiveCardIngested e
            => NoOp(BatchState.IngestingLive, ApplyLiveCard(context, e)),
        EndLiveScan when AutoImportReady(context)
            => new BatchTransition(BatchState.Importing, context),
        EndLiveScan
            => new BatchTransition(BatchState.Reviewing, context),
        _ => NoOp(BatchState.IngestingLive, context),
    };

    // Capture loop: same live-card events as IngestingLive, but no ReplaceMode
    // guard, no EndLiveScan exit -- the operator presses Stop explicitly -- and one extra
    // pair of Capture/Export controls. NextBatch bin-switches in place; it never leaves
    // CapturingLive.
    private static BatchTransition CapturingLive(BatchContext context, BatchEvent @event) => @event switch
    {
        NextBatch => NoOp(BatchState.CapturingLive, AdvanceBin(context)),
        StopContinuous => new BatchTransition(BatchState.Reviewing, context),
        LiveCardIngested e => NoOp(BatchState.CapturingLive, ApplyLiveCard(context, e)),
        RollupChanged e => NoOp(BatchState.CapturingLive, ApplyRollup(context, e)),
        ExportRawCsv => new BatchTransition(BatchState.CapturingExporting, context),
        ExportManaboxCsv => new BatchTransition(BatchState.CapturingExporting, context),
        _ => NoOp(BatchState.CapturingLive, context),
    };

    // Modeled the same way as the existing Exporting pattern: a Capture/Export pressed
    // mid-stream becomes its own state so re-pressing the button is disabled while a CSV
    // write is already in flight.
    private static BatchTransition CapturingExporting(BatchContext context, BatchEvent @event) => @event switch
    {
        NextBatch => NoOp(BatchState.CapturingExporting, AdvanceBin(context)),
        StopContinuous => new BatchTransition(BatchState.Reviewing, context),
        ExportDone => new BatchTransition(BatchState.CapturingLive, context),
        _ => NoOp(BatchState.CapturingExporting, context),
    };

    /// <summary>
    /// Export and import need at least one confirmed row; with zero they fall to NoOp and Reviewing
    /// stays. NewBatch also resets the bin back to BinStart.
    /// </summary>
    private static BatchTransition Reviewing(BatchContext context, BatchEvent @event) => @event switch
    {
        RollupChanged e => NoOp(BatchState.Reviewing, ApplyRollup(context, e)),
        StartBulkIngest => new BatchTransition(BatchState.IngestingBulk, context),
        BeginLiveScan => new BatchTransition(BatchState.IngestingLive, context),
        ExportRawCsv when context.ConfirmedRows > 0
            => new BatchTransition(BatchState.Exporting, context),
        ExportManaboxCsv when context.ConfirmedRows > 0
            => new BatchTransition(BatchState.Exporting, context),
        StartImport when context.ConfirmedRows > 0
            => new BatchTransition(BatchState.Importing, context),
        NewBatch => new BatchTransition(BatchState.Idle, ResetBatch(context)),
        _ => NoOp(BatchState.Reviewing, context),
    };

    /// <summary>
    /// Only ExportDone leaves this state; every other event, including another export request, is
    /// ignored until the write finishes.
    /// </summary>
    private static BatchTransition Exporting(BatchContext context, BatchEvent @event) => @event switch
    {
        ExportDone => new BatchTransition(BatchState.Reviewing, context),
        _ => NoOp(BatchState.Exporting, context),
    };

    /// <summary>
    /// A failed import returns to Reviewing with the counts untouched, so StartImport can be sent
    /// again for the same rows.
    /// </summary>
    private static BatchTransition Importing(BatchContext context, BatchEvent @event) => @event switch
    {
        ImportSucceeded e => new BatchTransition(BatchState.Done, ApplyImportSuccess(context, e)),
        ImportFailed => new BatchTransition(BatchState.Reviewing, context),
        _ => NoOp(BatchState.Importing, context),
    };

    /// <summary>
    /// A RollupChanged after import reopens Reviewing with the new totals. StartContinuous here
    /// keeps the current BinSerial rather than returning to BinStart.
    /// </summary>
    private static BatchTransition Done(BatchContext context, BatchEvent @event) => @event switch
    {
        NewBatch => new BatchTransition(BatchState.Idle, ResetBatch(context)),
        RollupChanged e => new BatchTransition(BatchState.Reviewing, ApplyRollup(context, e)),
        StartBulkIngest => new BatchTransition(BatchState.IngestingBulk, context),
        BeginLiveScan => new BatchTransition(BatchState.IngestingLive, context),
        StartContinuous => new BatchTransition(BatchState.CapturingLive, StartContinuousCtx(context)),
        _ => NoOp(BatchState.Done, context),
    };

    // Auto-import gate: toggle on (auto_import = true) AND not
    // replace mode AND at least one confirmed, none needs_review. A replace batch always
    // ingests normally and falls through to ordinary Reviewing, even with auto-import on.
    private static bool AutoImportReady(BatchContext c)
        => c.AutoImport && !c.ReplaceMode && c.ConfirmedRows > 0 && c.NeedsReviewRows == 0;

    /// <summary>
    /// Same rule as AutoImportReady, but it reads the counts from the incoming IngestDone before
    /// they are copied into the context.
    /// </summary>
    private static bool AutoImportReadyFromIngest(BatchContext c, IngestDone e)
        => c.AutoImport && !c.ReplaceMode && e.ConfirmedRows > 0 && e.NeedsReviewRows == 0;

    /// <summary>
    /// Bulk ingest reports absolute totals, so all five counters are overwritten; the bin fields
    /// and LastImportedSession are kept.
    /// </summary>
    private static BatchContext ApplyIngestRollups(BatchContext c, IngestDone e)
        => c with
        {
            TotalRows = e.TotalRows,
            ConfirmedRows = e.ConfirmedRows,
            NeedsReviewRows = e.NeedsReviewRows,
            SkippedThisIngest = e.Skipped,
            MultiFeedThisIngest = e.MultiFeed,
        };

    /// <summary>
    /// Every card adds one row, and the deltas may be any integers. Example: Total 3 and Confirmed
    /// 2, with ConfirmedDelta 1 and NeedsReviewDelta 0, give Total 4 and Confirmed 3.
    /// </summary>
    private static BatchContext ApplyLiveCard(BatchContext c, LiveCardIngested e)
        => c with
        {
            TotalRows = c.TotalRows + 1,
            ConfirmedRows = c.ConfirmedRows + e.ConfirmedDelta,
            NeedsReviewRows = c.NeedsReviewRows + e.NeedsReviewDelta,
        };

    // LiveCardIngested carries deltas, RollupChanged carries absolute
    // recomputed totals -- applying a rollup simply overwrites the three row counts.
    private static BatchContext ApplyRollup(BatchContext c, RollupChanged e)
        => c with
        {
            TotalRows = e.TotalRows,
            ConfirmedRows = e.ConfirmedRows,
            NeedsReviewRows = e.NeedsReviewRows,
        };

    /// <summary>
    /// Leftover rows are all counted as needing review and none as confirmed. Export and import
    /// from Reviewing therefore stay gated until a rollup reports confirmed rows. Example: 2
    /// leftover rows give Total 2, Confirmed 0, NeedsReview 2.
    /// </summary>
    private static BatchContext ApplyImportSuccess(BatchContext c, ImportSucceeded e)
        => c with
        {
            LastImportedSession = e.SessionId,
            TotalRows = e.LeftoverRows,
            ConfirmedRows = 0,
            NeedsReviewRows = e.LeftoverRows,
        };

    // NewBatch goes to Idle and resets the counters; replace mode is untouched.
    private static BatchContext ResetBatch(BatchContext c)
        => c with
        {
            TotalRows = 0,
            ConfirmedRows = 0,
            NeedsReviewRows = 0,
            SkippedThisIngest = 0,
            MultiFeedThisIngest = 0,
            LastImportedSession = null,
            BinSerial = c.BinStart,
            BinLabel = new ContinuousBin(c.BinPrefix, c.BinStart).Label,
            BinsOpened = 0,
        };

    /// <summary>
    /// A capture run clears the row counters and opens its first bin at the current BinSerial, not
    /// BinStart, so a run started from Done continues the bin sequence. BinsOpened restarts at 1,
    /// and LastImportedSession is kept.
    /// </summary>
    private static BatchContext StartContinuousCtx(BatchContext c)
        => c with
        {
            TotalRows = 0,
            ConfirmedRows = 0,
            NeedsReviewRows = 0,
            SkippedThisIngest = 0,
            MultiFeedThisIngest = 0,
            BinLabel = new ContinuousBin(c.BinPrefix, c.BinSerial).Label,
            BinsOpened = 1,
        };

    private static BatchContext AdvanceBin(BatchContext c)
    {
        // The successor serial and label both come from ContinuousBin.Next. BinsOpened counts each
        // bin opened in the current run.
        ContinuousBin bin = new ContinuousBin(c.BinPrefix, c.BinSerial).Next();
        return c with
        {
            BinSerial = bin.Serial,
            BinLabel = bin.Label,
            BinsOpened = c.BinsOpened + 1,
        };
    }

    /// <summary>
    /// Used both for ignored events and for events that only update the context while the state
    /// stays the same.
    /// </summary>
    private static BatchTransition NoOp(BatchState state, BatchContext context)
        => new(state, context);
}
