namespace SpellBookCapture.Core.Scanner;

/// <summary>Explicit "there is no scanner here" driver. Always returns an actionable failure.</summary>
public sealed class NoHardwareScannerDriver : IScannerDriver
{
    /// <summary>
    /// The request is ignored and cancellation is never observed, since the result is already
    /// complete when returned.
    /// </summary>
    public Task<ScanResult> ScanAsync(ScanRequest request, CancellationToken cancellationToken = default) =>
        Task.FromResult(ScanResult.Failed(
            "No scanner driver on this machine. Scan into the watched folder with your scanner app instead."));
}
