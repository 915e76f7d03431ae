namespace SpellBookCapture.Core;

public enum ScanFinish
{
    Nonfoil,
    Foil
}

public enum ArtSeriesVariant
{
    Plain,
    Signature
}

/// <summary>How a recognition result is routed: straight to confirmed, to review, or to neither.</summary>
public enum Disposition
{
    Auto,
    NeedsReview,
    Unresolved,
    MultiFeed
}

/// <summary>
/// The double-faced physical token a printing belongs to, with the price of each face.
/// </summary>
public sealed record PhysicalTokenMetadata(
    string Name,
    int? TcgplayerId,
    string CollectorNumber,
    double? BestPriceUsd,
    IReadOnlyList<PhysicalTokenFace> Faces);

/// <summary>
/// One printing a scan may be, with the resolver's score (1.0 for an exact set and number hit).
/// </summary>
public sealed record Candidate(
    string ScryfallId,
    string Name,
    string SetCode,
    string CollectorNumber,
    ScanFinish Finish,
    double Score,
    bool IsArtSeries = false,
    ArtSeriesVariant ArtSeriesVariant = ArtSeriesVariant.Plain,
    double? Usd = null,
    double? UsdFoil = null,
    PhysicalTokenMetadata? PhysicalToken = null,
    string? Rarity = null)
{
    /// <summary>
    /// The price of the candidate's own finish, falling back to the other finish's price.
    /// </summary>
    public double? EffectivePriceUsd => Finish == ScanFinish.Foil ? UsdFoil ?? Usd : Usd ?? UsdFoil;
}

public static class Recognition
{
    /// <summary>
    /// Candidates arrive best first. The top one is taken automatically when it reaches the
    /// threshold and stands clear of the runner-up by at least gapMin.
    /// </summary>
    public static Disposition DecideDisposition(IReadOnlyList<Candidate> candidates, double autoThreshold, double gapMin)
    {
        if (candidates.Count == 0)
        {
            return Disposition.Unresolved;
        }

        var top = candidates[0].Score;
        return top >= autoThreshold && (candidates.Count == 1 || top - candidates[1].Score >= gapMin)
            ? Disposition.Auto
            : Disposition.NeedsReview;
    }
}
