/*
 * Unit tests for app-level parts that need no capture window. They cover the main window view
 * model's CSV export and its save-target outcomes, and settings loading through CaptureServices
 * when validation fails. They also cover the update service in a build that is not installed,
 * price tier rules and converters, filter chip labels, and how a scan row presents a recognition
 * result. Each test builds its subject directly and asserts on its visible properties. Only the
 * price-tier test runs on the Avalonia UI thread.
 */
using SpellBookCapture.App.Services;
using SpellBookCapture.App.ViewModels;
using SpellBookCapture.Core;

namespace SpellBookCapture.App.Tests;

public class AppPartsTests
{
    [Fact]
    public async Task MainWindowExportsItsConfirmedCards()
    {
        var target = new FakeSaveTarget();
        var main = new MainWindowViewModel(target);
        // With no confirmed cards the export command cannot run, and adding one confirmed card
        // enables it.
        Assert.False(main.ExportCsvCommand.CanExecute(null));

        var card = new RawScanCard("sf-1", "Shock", "m21", "159", ScanFinish.Foil, "NM", 0.35, ScanStatus.Confirmed);
        main.AddConfirmedCard(card);
        Assert.True(main.ExportCsvCommand.CanExecute(null));
        // The card carries "m21", but the row shows the set code upper-cased.
        Assert.Equal("M21", main.Rows[0].SetCode);
        await main.ExportCsvCommand.ExecuteAsync(null);

        // The saved content must equal the Core generator's output for the same card, so the view
        // model adds nothing of its own to the file.
        Assert.Equal(RawScanCsvExport.Generate([card], "en"), Assert.Single(target.Saved).Content);
        Assert.Equal("Exported 1 card(s) to /exports/scan.csv", main.StatusMessage);

        // A save target that returns null stands for a dismissed dialog, so the status reports
        // cancellation instead of a path.
        var cancelled = new MainWindowViewModel(new FakeSaveTarget(savedTo: null));
        cancelled.AddConfirmedCard(card);
        await cancelled.ExportCsvCommand.ExecuteAsync(null);
        Assert.Equal("Export cancelled.", cancelled.StatusMessage);
        // A view model built with no arguments starts with four rows.
        Assert.Equal(4, new MainWindowViewModel().Rows.Count);
    }

    [Fact]
    public void SettingsThatFailValidationAreReportedAndDefaultsUsed()
    {
        // Each run gets a fresh temporary folder, so no settings file exists yet and Create must
        // fall back to defaults without reporting a problem.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.json");
        var fresh = CaptureServices.Create(_ => { }, path);
        Assert.Null(fresh.SettingsProblem);
        Assert.Equal(("", false), (fresh.Settings.WatchFolder, fresh.Settings.OnboardingCompleted));

        // The ftp URL fails validation, so the problem is reported and the whole file is dropped:
        // even the valid WatchFolder comes back empty.
        File.WriteAllText(path, """{"ApiBaseUrl":"ftp://cards","WatchFolder":"/scans"}""");
        var invalid = CaptureServices.Create(_ => { }, path);
        Assert.Contains("ApiBaseUrl must be an absolute HTTP or HTTPS URL.", invalid.SettingsProblem);
        Assert.Equal((CaptureServices.PlaceholderApiBaseUrl, ""), (invalid.Settings.ApiBaseUrl, invalid.Settings.WatchFolder));

        // After the store saves settings with an HTTP URL, the next Create keeps the stored watch
        // folder.
        new Core.Import.CaptureSettingsStore(path).Save(new Core.Import.CaptureSettings("http://127.0.0.1:1", "/scans"));
        Assert.Equal("/scans", CaptureServices.Create(_ => { }, path).Settings.WatchFolder);
    }

    [Fact]
    public async Task DevBuildCannotSelfUpdate()
    {
        // As the program's Main does before anything else.
        Velopack.VelopackApp.Build().Run();
        // In the test host nothing is installed, so the service reports a dev build and its update
        // check answers with a message instead of throwing.
        var updates = new VelopackAppUpdateService();
        Assert.False(updates.IsInstalled);
        Assert.Equal("dev build", updates.CurrentVersion);
        var result = await updates.CheckForUpdatesAsync();
        Assert.False(result.UpdateAvailable);
        Assert.Contains("require the installed app", result.Message);
    }

    /// <summary>On the UI thread: the tier brushes are Avalonia objects.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void PriceTierBoundsBelongToTheHigherTier()
    {
        // Each bound belongs to the tier above it: 0.99 is Bulk but 1 is Low, 4.99 is Low but 5 is
        // Nice, 20 is Great and 50 is Chase. A negative price falls into Bulk.
        Assert.Equal([PriceTier.Bulk, PriceTier.Bulk, PriceTier.Low, PriceTier.Low, PriceTier.Nice, PriceTier.Great, PriceTier.Chase],
            new[] { -1, 0.99, 1, 4.99, 5, 20, 50 }.Select(PriceTierRules.From));
        Assert.False(PriceTierRules.IsHighlighted(PriceTier.Low));
        Assert.True(PriceTierRules.IsHighlighted(PriceTier.Nice));
        Assert.Equal("Great pull ($20 to $50)", PriceTierRules.Help(PriceTier.Great));
        // The font-size converter gives Chase 17 and falls back to 13 for a null tier.
        Assert.Equal(17d, PriceTierBrushes.TierToFontSize.Convert(PriceTier.Chase, typeof(double), null, System.Globalization.CultureInfo.InvariantCulture));
        Assert.Equal(13d, PriceTierBrushes.TierToFontSize.Convert(null, typeof(double), null, System.Globalization.CultureInfo.InvariantCulture));
    }

    [Fact]
    public void FilterChipsMarkTheActiveKey()
    {
        // A chip's label gains a trailing asterisk when the active key passed last is its own. The
        // first call passes the foil key's text and gets the mark, and the second passes AllKey
        // and does not.
        Assert.Equal("Foil 3 *", ReviewRowFilterChip.Create(ReviewRowFilterChip.FoilKey, "Foil", 3, "FINISH:FOIL").DisplayLabel);
        Assert.Equal("Rare 1", ReviewRowFilterChip.Create(ReviewRowFilterChip.RareKey, "Rare", 1, ReviewRowFilterChip.AllKey).DisplayLabel);
        // The all-sets key begins with the same prefix used to build per-set filter keys.
        Assert.StartsWith(ReviewRowFilterChip.SetPrefix, ReviewRowFilterChip.AllSetsKey);
    }

    [Fact]
    public void RowShowsPriceTierAndTokenFaces()
    {
        // This is a two-faced token in which only the first face has a price, so the cue shows one
        // face with a price and one without.
        var token = new PhysicalTokenMetadata("Elemental // Construct", null, "12", 0.75,
            [new PhysicalTokenFace("Elemental", "tmh2", "12", 0.3), new PhysicalTokenFace("Construct", "tmh2", "16")]);
        var row = new ContinuousScanRowViewModel(1, "E0001", "/scans/E0001/1.png", CardMachine.Initial(), ScanFinish.Nonfoil, "NM");
        // A row over the initial card state has no candidate, so it shows a placeholder name and
        // no price, and it needs correction.
        Assert.Equal(("(unrecognized)", false, ScanStatus.NeedsCorrection), (row.Name, row.HasPrice, row.Status));

        // The rarity " Rare " comes out trimmed and lower-cased, $25 lands in the Great tier, and
        // a single candidate scoring 1.0 auto-places the row.
        row.Apply(new Recognized([new Candidate("t", "Elemental", "tmh2", "12", ScanFinish.Nonfoil, 1.0, Usd: 25, PhysicalToken: token, Rarity: " Rare ")]));
        Assert.Equal(("$25.00", PriceTier.Great, "rare", ScanStatus.AutoPlaced), (row.PriceLabel, row.PriceTier, row.Rarity, row.Status));
        // The cue names the matched face's side price, then lists each face. The unpriced
        // Construct face is shown bare.
        Assert.Equal("Double-sided token · Elemental side $0.30 · Elemental $0.30 // Construct", row.PhysicalTokenCue);
        // An unresolved card maps to the Skipped status.
        Assert.Equal(ScanStatus.Skipped, ContinuousScanRowViewModel.StatusFor(CardState.Unresolved));
    }
}
