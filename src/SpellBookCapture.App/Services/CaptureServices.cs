using SpellBookCapture.Core;
using SpellBookCapture.Core.Import;
using SpellBookCapture.Core.Ocr;
using SpellBookCapture.Core.Recognizer;
using SpellBookCapture.Core.Scanner;
using SpellBookCapture.Stubs.SignIn;

namespace SpellBookCapture.App.Services;

/// <summary>
/// What the composition root hands the capture window: the settings and their store, and the services
/// the capture pipeline runs through. ConfirmedCardsChanged, handed the cards confirmed now, is the seam
/// into the main window's rows.
/// </summary>
public sealed record CaptureServices(
    CaptureSettingsStore SettingsStore,
    CaptureSettings Settings,
    IRecognizer Recognizer,
    Func<IOcrEngine> OcrEngineFactory,
    ISpellBookApiClient Api,
    IAuthTokenStore Tokens,
    IOAuthSignInService? SignIn,
    IScannerDriver Scanner,
    Action<IReadOnlyList<RawScanCard>> ConfirmedCardsChanged,
    string? SettingsProblem = null)
{
    /// <summary>The service's address is not known here, so a fresh install points at a placeholder.</summary>
    public const string PlaceholderApiBaseUrl = "https://card-service.invalid";

    public static string DefaultSettingsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SpellBookCapture", "settings.json");

    /// <summary>
    /// Loads the settings (defaults when there is no file; defaults and a reported problem when they
    /// fail validation) and builds the services on them.
    /// </summary>
    public static CaptureServices Create(Action<IReadOnlyList<RawScanCard>> confirmedCardsChanged, string? settingsPath = null)
    {
        var store = new CaptureSettingsStore(settingsPath ?? DefaultSettingsPath);
        var settings = new CaptureSettings(PlaceholderApiBaseUrl, "");
        string? problem = null;
        if (store.Load() is { } loaded)
        {
            var validation = loaded.Validate();
            if (validation.IsValid)
            {
                settings = loaded;
            }
            else
            {
                problem = "Settings ignored, defaults used: " + string.Join(" ", validation.Errors);
            }
        }

        Func<IOcrEngine> ocr = () => new TesseractOcrEngine();
        var tokens = new InMemoryAuthTokenStore();
        return new CaptureServices(
            store,
            settings,
            new TesseractRecognizer(ocr, new SpellBookCardResolver(settings.ApiBaseUrl, fallback: new ScryfallResolver())),
            ocr,
            new SpellBookApiClient(new HttpSpellBookTransport(settings.ApiBaseUrl), tokens),
            tokens,
            new StandInOAuthSignInService(),
            new NoHardwareScannerDriver(),
            confirmedCardsChanged,
            problem);
    }
}
