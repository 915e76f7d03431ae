/*
 * Declares a scanner driver that takes a ScanRequest. Its resolution presets carry their
 * resolution as the numeric value, from 150 up to 1200.
 */
namespace SpellBookCapture.Core.Scanner;

public interface IScannerDriver
{
    Task<ScanResult> ScanAsync(
        ScanRequest request,
        CancellationToken cancellationToken = default);
}

public enum ScanResolution
{
    Draft = 150,
    Quick = 200,
    Fast = 300,
    Balanced = 400,
    Sharp = 600,
    Best = 1200
}
