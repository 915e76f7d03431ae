/*
 * Immutable per-card record of a scan's candidates, chosen candidate, disposition, review and
 * finish flags, rotation and thresholds; every property is required at construction, while
 * CardInput leaves scan id and both thresholds null by default.
 */
namespace SpellBookCapture.Core;

public sealed record CardContext
{
    public required string ScanId { get; init; }
    public required IReadOnlyList<Candidate> Candidates { get; init; }
    public required Candidate Chosen { get; init; }
    public required Disposition Disposition { get; init; }
    public required bool Reviewed { get; init; }
    public required bool UserTouchedFinish { get; init; }
    public required double? AutoFoilScore { get; init; }
    /// <summary>
    /// Counted in quarter turns, so a value of 2 means 180 degrees.
    /// </summary>
    public required int RotationQuarterTurns { get; init; }
    public required bool IsArtSeries { get; init; }
    public required double AutoThreshold { get; init; }
    public required double GapMin { get; init; }
}

public sealed record CardInput(string? ScanId = null, double? AutoThreshold = null, double? GapMin = null);
