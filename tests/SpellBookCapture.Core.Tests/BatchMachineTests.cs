/*
 * Drives the batch-level state machine through event sequences and checks the resulting state and
 * context. BatchMachine.Transition takes a state, a context and an event and returns a
 * BatchTransition, so Run just folds a list of events over it. Several tests branch more than once
 * from the same intermediate transition, relying on each call returning a new value. The cases
 * cover auto-import gating, live-scan row counting, the continuous capture loop that opens
 * numbered bins, export and import gating in Reviewing, and how Done reopens or resets.
 */
using SpellBookCapture.Core;

namespace SpellBookCapture.Core.Tests;

public class BatchMachineTests
{
    /// <summary>
    /// Feeds each result's state and context into the next event, so the returned transition
    /// reflects the whole sequence.
    /// </summary>
    private static BatchTransition Run(BatchTransition t, params BatchEvent[] events)
    {
        foreach (var e in events)
        {
            t = BatchMachine.Transition(t.State, t.Context, e);
        }

        return t;
    }

    [Fact]
    public void BulkIngestAutoImportsOnlyWhenEverythingIsConfirmed()
    {
        var on = BatchMachine.Initial(new BatchInput(AutoImport: true));
        // Bulk ingest auto-imports only when all 12 rows are confirmed and none need review. One
        // row needing review, replace mode, or AutoImport switched off all land in Reviewing
        // instead.
        Assert.Equal(BatchState.Importing, Run(on, new StartBulkIngest(), new IngestDone(12, 12, 0)).State);
        Assert.Equal(BatchState.Reviewing, Run(on, new StartBulkIngest(), new IngestDone(12, 11, 1)).State);
        Assert.Equal(BatchState.Reviewing, Run(on, new SetReplaceMode(true), new StartBulkIngest(), new IngestDone(12, 12, 0)).State);
        Assert.Equal(BatchState.Reviewing, Run(BatchMachine.Initial(), new StartBulkIngest(), new IngestDone(3, 3, 0)).State);
    }

    [Fact]
    public void LiveScanCountsEveryCard()
    {
        // Every LiveCardIngested adds one row whatever its deltas carry, so two events give
        // TotalRows 2, and ConfirmedRows 1 from the single confirmed delta.
        var t = Run(BatchMachine.Initial(new BatchInput(AutoImport: true)), new BeginLiveScan(),
            new LiveCardIngested(ConfirmedDelta: 1), new LiveCardIngested());
        Assert.Equal(2, t.Context.TotalRows);
        Assert.Equal(1, t.Context.ConfirmedRows);
        // Unlike bulk ingest, ending a live scan with only one of two rows confirmed still
        // auto-imports; a single row needing review sends it to Reviewing instead.
        Assert.Equal(BatchState.Importing, Run(t, new EndLiveScan()).State);
        Assert.Equal(BatchState.Reviewing, Run(t, new LiveCardIngested(NeedsReviewDelta: 1), new EndLiveScan()).State);
    }

    [Fact]
    public void CaptureLoopOpensBinsInPlace()
    {
        // StartContinuous opens bin E0001, and each NextBatch opens the next serial, so two more
        // bring the label to E0003 and BinsOpened to 3.
        var t = Run(BatchMachine.Initial(), new StartContinuous());
        Assert.Equal(BatchState.CapturingLive, t.State);
        Assert.Equal("E0001", t.Context.BinLabel);
        Assert.Equal(1, t.Context.BinsOpened);

        t = Run(t, new NextBatch(), new NextBatch());
        Assert.Equal(BatchState.CapturingLive, t.State);
        Assert.Equal("E0003", t.Context.BinLabel);
        Assert.Equal(3, t.Context.BinsOpened);

        // Exporting during capture is a side state that returns to CapturingLive on ExportDone.
        var exporting = Run(t, new ExportRawCsv());
        Assert.Equal(BatchState.CapturingExporting, exporting.State);
        Assert.Equal(BatchState.CapturingLive, Run(exporting, new ExportDone()).State);
        Assert.Equal(BatchState.Reviewing, Run(t, new StopContinuous()).State);
        // A label is the prefix plus a four-digit zero-padded serial that starts at BinStart:
        // prefix B with start 7 gives B0007.
        Assert.Equal("B0007", BatchMachine.Initial(new BatchInput(BinPrefix: "B", BinStart: 7)).Context.BinLabel);
    }

    [Fact]
    public void ReviewingGatesExportAndImportOnConfirmedRows()
    {
        // Stopping a capture that produced no rows leaves Reviewing with nothing confirmed, so
        // StartImport and ExportRawCsv are both ignored.
        var empty = Run(BatchMachine.Initial(), new StartContinuous(), new StopContinuous());
        Assert.Equal(BatchState.Reviewing, Run(empty, new StartImport()).State);
        Assert.Equal(BatchState.Reviewing, Run(empty, new ExportRawCsv()).State);

        // Once the rollup reports a confirmed row, export is allowed, and ExportDone returns to
        // Reviewing.
        var ready = Run(empty, new RollupChanged(2, 1, 1));
        Assert.Equal(BatchState.Exporting, Run(ready, new ExportRawCsv()).State);
        Assert.Equal(BatchState.Reviewing, Run(ready, new ExportManaboxCsv(), new ExportDone()).State);

        // A failed import returns to Reviewing with the confirmed count unchanged.
        var failed = Run(ready, new StartImport(), new ImportFailed());
        Assert.Equal(BatchState.Reviewing, failed.State);
        Assert.Equal(1, failed.Context.ConfirmedRows);
    }

    [Fact]
    public void DoneReopensOnRollupAndResetsOnNewBatch()
    {
        var done = Run(BatchMachine.Initial(), new StartContinuous(), new NextBatch(), new StopContinuous(),
            new RollupChanged(3, 2, 1), new StartImport(), new ImportSucceeded("s-1", 1));
        // After a successful import, ConfirmedRows is 0 while NeedsReviewRows keeps the rollup's
        // value of 1, and the session id is recorded.
        Assert.Equal(BatchState.Done, done.State);
        Assert.Equal("s-1", done.Context.LastImportedSession);
        Assert.Equal(1, done.Context.NeedsReviewRows);
        Assert.Equal(0, done.Context.ConfirmedRows);

        // A rollup that reports confirmed rows reopens Done into Reviewing.
        var reopened = Run(done, new RollupChanged(1, 1, 0));
        Assert.Equal(BatchState.Reviewing, reopened.State);
        Assert.Equal(1, reopened.Context.ConfirmedRows);

        // NewBatch returns to Idle and rewinds the label to E0001, but ReplaceMode set beforehand
        // survives.
        var reset = Run(done, new SetReplaceMode(true), new NewBatch());
        Assert.Equal(BatchState.Idle, reset.State);
        Assert.Equal("E0001", reset.Context.BinLabel);
        Assert.True(reset.Context.ReplaceMode);
        // Continuous capture resumes at the current serial; only NewBatch rewinds it.
        Assert.Equal("E0002", Run(done, new StartContinuous()).Context.BinLabel);
    }
}
