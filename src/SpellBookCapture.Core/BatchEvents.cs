namespace SpellBookCapture.Core;

// One C# record per state-stream contract event:
//   START_IMPORT, IMPORT_SUCCEEDED, IMPORT_FAILED, SET_REPLACE_MODE,
//   NEXT_BATCH, NEW_BATCH, START_CONTINUOUS, EXPORT_RAW_CSV, EXPORT_MANABOX_CSV,
//   EXPORT_DONE, ROLLUP_CHANGED, END_LIVE_SCAN.

/// <summary>Starts an import.</summary>
public sealed record StartImport() : BatchEvent("START_IMPORT");

/// <summary>
/// Result of a successful import. Carries the session id and the number of leftover rows.
/// </summary>
public sealed record ImportSucceeded(string SessionId, int LeftoverRows) : BatchEvent("IMPORT_SUCCEEDED");

/// <summary>Result of a failed import.</summary>
public sealed record ImportFailed() : BatchEvent("IMPORT_FAILED");

/// <summary>
/// Explicit true/false setting of the replace mode.
/// </summary>
public sealed record SetReplaceMode(bool Value) : BatchEvent("SET_REPLACE_MODE");

/// <summary>
/// Starts a new batch. It carries no data, so its contract name alone tells it apart, and that name
/// must match the state-stream contract list above.
/// </summary>
public sealed record NewBatch() : BatchEvent("NEW_BATCH");

/// <summary>
/// Starts continuous scanning, with no payload.
/// </summary>
public sealed record StartContinuous() : BatchEvent("START_CONTINUOUS");

/// <summary>
/// Advances to the next batch. Its contract name differs from "NEW_BATCH" by one word, so check
/// both strings when editing either record.
/// </summary>
public sealed record NextBatch() : BatchEvent("NEXT_BATCH");

/// <summary>
/// Ends a live scan.
/// </summary>
public sealed record EndLiveScan() : BatchEvent("END_LIVE_SCAN");

/// <summary>
/// Rollup-changed notification. Carries the three session rollup totals.
/// </summary>
public sealed record RollupChanged(int TotalRows, int ConfirmedRows, int NeedsReviewRows)
    : BatchEvent("ROLLUP_CHANGED");

/// <summary>
/// Requests a raw CSV export.
/// </summary>
public sealed record ExportRawCsv() : BatchEvent("EXPORT_RAW_CSV");

/// <summary>Requests a ManaBox CSV export.</summary>
public sealed record ExportManaboxCsv() : BatchEvent("EXPORT_MANABOX_CSV");

/// <summary>Export completion notification.</summary>
public sealed record ExportDone() : BatchEvent("EXPORT_DONE");
