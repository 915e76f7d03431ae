/*
 * Holds the capture app's settings as an immutable record, checks them, and stores them as
 * indented JSON in one file. Validate gathers every problem into one result instead of stopping at
 * the first, and the store's Load returns null when the file can't be read or parsed.
 */
using System.Text.Json;

namespace SpellBookCapture.Core.Import;

public sealed record CaptureSettings(
    string ApiBaseUrl,
    string WatchFolder,
    string? WorkspaceId = null,
    string? DefaultBin = null,
    string DefaultCondition = "NM",
    decimal? DefaultAcquisitionCost = null,
    string ScannerSoftware = "PaperStream Capture / ClickScan",
    string? ScannerInboxFolder = null,
    bool DriveScannerDirectly = false,
    bool DuplexScanning = false,
    bool DirectScanFeederMode = true,
    int ScanResolutionDpi = 400,
    bool OnboardingCompleted = false)
{
    public SettingsValidationResult Validate()
    {
        var errors = new List<string>();
        if (!Uri.TryCreate(ApiBaseUrl, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            errors.Add("ApiBaseUrl must be an absolute HTTP or HTTPS URL.");
        if (string.IsNullOrWhiteSpace(WatchFolder)) errors.Add("WatchFolder is required.");
        if (string.IsNullOrWhiteSpace(DefaultCondition)) errors.Add("DefaultCondition is required.");
        // A null cost passes; only a value below zero is reported.
        if (DefaultAcquisitionCost is < 0) errors.Add("DefaultAcquisitionCost cannot be negative.");
        return new SettingsValidationResult(errors.Count == 0, errors);
    }
}

public sealed record SettingsValidationResult(bool IsValid, IReadOnlyList<string> Errors);

public sealed class CaptureSettingsStore
{
    private string _path;

    public CaptureSettingsStore(string path) => _path = path;

    public CaptureSettings? Load()
    {
        try
        {
            return JsonSerializer.Deserialize<CaptureSettings>(File.ReadAllText(_path));
        }
        catch
        {
            // Any read or parse failure, including a missing file, ends here, so callers can't
            // tell a missing file from a corrupt one.
            return null;
        }
    }

    public void Save(CaptureSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(settings, Options));
    }

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
}
