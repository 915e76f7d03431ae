/*
 * Maps scan detail levels to DPI values, labels and help text, and converts between operator
 * choices and the DPI values drivers advertise. Each enum member's underlying value is its DPI, so
 * Dpi is a plain cast that DisplayValue and FromDpi build on. FromDpi snaps any DPI to the nearest
 * level, while BestSupported clamps a requested DPI to a driver's list.
 */
namespace SpellBookCapture.Core.Scanner;

/// <summary>Operator-facing scan detail levels and catalog presentation helpers.</summary>
public static class ScanResolutions
{
    public const ScanResolution Default = ScanResolution.Balanced;

    /// <summary>
    /// The enum's underlying integer is treated as the DPI itself.
    /// </summary>
    public static int Dpi(this ScanResolution resolution) => (int)resolution;

    /// <summary>
    /// Undefined enum values fall back to the Balanced label, whereas Detail returns an empty
    /// string for them.
    /// </summary>
    public static string Label(this ScanResolution resolution) => resolution switch
    {
        ScanResolution.Draft => "Draft",
        ScanResolution.Quick => "Quick",
        ScanResolution.Fast => "Fast",
        ScanResolution.Balanced => "Balanced",
        ScanResolution.Sharp => "Sharp",
        ScanResolution.Best => "Best",
        _ => "Balanced",
    };

    public static string DisplayValue(this ScanResolution resolution) => $"{resolution.Dpi()} dpi";

    public static string Detail(this ScanResolution resolution) => resolution switch
    {
        ScanResolution.Draft => "Fastest test scan. Good for folder flow and rough names; expect more review.",
        ScanResolution.Quick => "Very fast stack scan. Good first choice for throughput; collector numbers may need review.",
        ScanResolution.Fast => "Fast scan. Better OCR than Quick, still aimed at stacks.",
        ScanResolution.Balanced => "Default. Proven on this scanner, with good card names and usable collector-number OCR.",
        ScanResolution.Sharp => "Slower scan for tougher cards. Try this before Best when collector numbers are missing.",
        ScanResolution.Best => "Maximum detail for OCR debugging. Very slow on Windows WIA.",
        _ => "",
    };

    public static ScanResolution FromDpi(int dpi)
    {
        // Zero or negative input has no usable DPI, so the default level is returned.
        if (dpi <= 0) return Default;

        ScanResolution best = Default;
        var bestDistance = int.MaxValue;
        foreach (var resolution in Enum.GetValues<ScanResolution>())
        {
            var distance = Math.Abs(resolution.Dpi() - dpi);
            // The strict comparison keeps the first of two equally close levels, and
            // Enum.GetValues orders members by underlying value, so ties go to the lower DPI.
            if (distance >= bestDistance) continue;
            bestDistance = distance;
            best = resolution;
        }

        return best;
    }

    /// <summary>
    /// Walk down the driver's advertised list to the highest value <= requested.
    /// Returns the minimum advertised value when all advertised values exceed requested.
    /// </summary>
    public static int? BestSupported(int requested, IReadOnlyList<int> supported)
    {
        // An empty list returns null so callers can tell that nothing is advertised.
        if (supported.Count == 0) return null;
        var candidates = supported.Where(value => value <= requested).ToList();
        // Example: requested 300 with supported [150, 600, 200] gives 200, while requested 100
        // gives the minimum, 150.
        return candidates.Count > 0 ? candidates.Max() : supported.Min();
    }
}
