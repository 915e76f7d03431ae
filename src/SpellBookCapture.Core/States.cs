namespace SpellBookCapture.Core;

/// <summary>The batch workflow's states, as BatchMachine switches on them.</summary>
public enum BatchState
{
    Idle,
    IngestingBulk,
    IngestingLive,
    CapturingLive,
    CapturingExporting,
    Reviewing,
    Exporting,
    Importing,
    Done
}

/// <summary>One scanned card's states, as CardMachine switches on them.</summary>
public enum CardState
{
    Prepping,
    Recognizing,
    AutoConfirmed,
    NeedsReview,
    Unresolved,
    MultiFeed,
    Confirmed,
    Reviewed,
    Skipped
}
