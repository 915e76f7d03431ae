/*
 * Immutable records for batch capture: optional input settings, a snapshot of row counts, ingest
 * tallies and bin labelling, and the events that drive a batch.
 */
namespace SpellBookCapture.Core;

/// <summary>
/// Every setting is nullable and defaults to null when omitted.
/// </summary>
public sealed record BatchInput(bool? AutoImport = null, string? BinPrefix = null, int? BinStart = null);

public sealed record BatchContext
{
    public required int TotalRows { get; init; }
    public required int ConfirmedRows { get; init; }
    public required int NeedsReviewRows { get; init; }
    public required int SkippedThisIngest { get; init; }
    public required int MultiFeedThisIngest { get; init; }
    public required bool ReplaceMode { get; init; }
    public required bool AutoImport { get; init; }
    public required string LastImportedSession { get; init; }
    public required string BinPrefix { get; init; }
    public required int BinStart { get; init; }
    public required int BinSerial { get; init; }
    public required string BinLabel { get; init; }
    public required int BinsOpened { get; init; }
}

/// <summary>
/// Each derived event passes a fixed upper-case string as Type, so Type identifies the event kind.
/// </summary>
public abstract record BatchEvent(string Type);

public sealed record StartBulkIngest() : BatchEvent("START_BULK_INGEST");

/// <summary>
/// Skipped and MultiFeed default to zero when not given.
/// </summary>
public sealed record IngestDone(
    int TotalRows,
    int ConfirmedRows,
    int NeedsReviewRows,
    int Skipped = 0,
    int MultiFeed = 0) : BatchEvent("INGEST_DONE");

public sealed record BeginLiveScan() : BatchEvent("BEGIN_LIVE_SCAN");

/// <summary>
/// Both deltas default to zero.
/// </summary>
public sealed record LiveCardIngested(
    int ConfirmedDelta = 0,
    int NeedsReviewDelta = 0) : BatchEvent("LIVE_CARD_INGESTED");
