/*
 * Each event record passes its own fixed Type tag to the base constructor, so callers supply only
 * the payload and cannot pair a payload with the wrong tag.
 */
namespace SpellBookCapture.Core;

// Events exchanged between the scanner session and the browser panel.
// Each carries a wire-level type tag.
public abstract record CardEvent(string Type);

/// <summary>
/// IsArtSeries is null when omitted, which stays distinct from an explicit false.
/// </summary>
public sealed record Recognized(IReadOnlyList<Candidate> Candidates, bool? IsArtSeries = null)
    : CardEvent("RECOGNIZED");

public sealed record DetectedMultiFeed() : CardEvent("DETECTED_MULTI_FEED");

public sealed record Confirm(Candidate Candidate) : CardEvent("CONFIRM");

/// <summary>
/// With no fields, any two instances compare equal under record value equality.
/// </summary>
public sealed record Unconfirm() : CardEvent("UNCONFIRM");

public sealed record SetFinish(ScanFinish Finish) : CardEvent("SET_FINISH");

public sealed record SetArtSeriesVariant(ArtSeriesVariant Variant) : CardEvent("SET_ART_SERIES_VARIANT");

public sealed record RotateAndReanalyze() : CardEvent("ROTATE_AND_REANALYZE");

public sealed record SearchResults(IReadOnlyList<Candidate> Candidates) : CardEvent("SEARCH_RESULTS");

/// <summary>
/// Value carries the flag itself, so one event type can both set and clear it.
/// </summary>
public sealed record MarkReviewed(bool Value) : CardEvent("MARK_REVIEWED");

public sealed record Skip() : CardEvent("SKIP");
