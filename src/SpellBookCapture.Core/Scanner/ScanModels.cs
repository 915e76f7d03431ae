namespace SpellBookCapture.Core.Scanner;

/// <summary>What the driver is asked to scan, and where the images go.</summary>
public sealed record ScanRequest(
    string OutputFolder,
    ScanResolution Resolution,
    bool Duplex,
    bool FeederMode);

public sealed record ScanResult(bool Succeeded, IReadOnlyList<string> ImagePaths, string? Error = null)
{
    public static ScanResult Failed(string error) => new(false, [], error);
}
