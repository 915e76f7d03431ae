/*
 * Tests for the continuous capture view model. They run through CaptureRig, so recognition, the
 * save dialog, sign-in and the API are fakes, and files live in a temporary folder. They follow
 * images from the scanner inbox into numbered bin folders and check the card machine's state after
 * recognition and after review commands. They also check that confirmed rows reach the main window
 * exactly once, and they cover CSV exports, filter chips, sign-in, import per bin and onboarding.
 * Tests that drop files into the inbox poll with CaptureRig.Until because ingestion from the inbox
 * runs in the background; the others call IngestAsync directly and skip the watcher.
 */
using SpellBookCapture.App.ViewModels;
using SpellBookCapture.Core;
using SpellBookCapture.Core.Import;

namespace SpellBookCapture.App.Tests;

public class CaptureViewModelTests
{
    [Fact]
    public async Task InboxImagesMoveIntoTheBinAndAutoMatchesReachTheMainWindow()
    {
        // Every image yields one candidate scoring 1.0, which is enough to auto-confirm.
        var rig = new CaptureRig(_ => [CaptureRig.Card("bolt", 1.0)]);
        rig.Capture.Start();
        // A second Start leaves capture running and does nothing else visible.
        rig.Capture.Start();
        Assert.True(rig.Capture.IsCapturing);

        rig.Drop("0001.png");
        // The test waits on the main window's rows because they are the last step of the
        // background pipeline.
        await CaptureRig.Until(() => rig.Main.Rows.Count == 1);

        var row = Assert.Single(rig.Capture.Items);
        Assert.Equal((1, "E0001", CardState.AutoConfirmed), (row.Order, row.Bin, row.State));
        // The image is moved out of the inbox into a folder named after the bin, leaving the inbox
        // empty.
        Assert.Equal(Path.Combine(rig.Parent, "E0001", "0001.png"), row.ImagePath);
        Assert.True(File.Exists(row.ImagePath));
        Assert.Equal(0, rig.Capture.ScannerInboxFileCount);
        Assert.Equal("Lightning Bolt", rig.Main.Rows[0].Name);
    }

    [Fact]
    public async Task NextBinTakesLaterScansAndImportMakesOneSessionPerBin()
    {
        var rig = new CaptureRig(_ => [CaptureRig.Card("bolt", 1.0)]);
        // Next bin before Start changes nothing and only tells the user to press Start.
        rig.Capture.NextBinCommand.Execute(null);
        Assert.Contains("Press Start", rig.Capture.StatusMessage);

        rig.Capture.Start();
        rig.Drop("1.png");
        await CaptureRig.Until(() => rig.Main.Rows.Count == 1);
        // Once the first card has landed, Next bin switches to E0002, so later scans go there.
        rig.Capture.NextBinCommand.Execute(null);
        Assert.Contains("E0002", rig.Capture.StatusMessage);
        rig.Drop("2.png");
        await CaptureRig.Until(() => rig.Main.Rows.Count == 2);

        Assert.Equal(["E0001", "E0002"], rig.Capture.Items.Select(row => row.Bin));
        Assert.Equal(Path.Combine(rig.Parent, "E0002", "2.png"), rig.Capture.Items[1].ImagePath);
        // Import refuses to run without a sign-in, so the test signs in first.
        await rig.Capture.SignInGoogleCommand.ExecuteAsync(null);
        await rig.Capture.ImportCommand.ExecuteAsync(null);
        // There is one import per bin, its location is the bin name, and each session holds only
        // that bin's card.
        Assert.Equal(["E0001", "E0002"], rig.Api.Imports.Select(import => import.Request.Location));
        Assert.All(rig.Api.Imports, import => Assert.Single(import.Session.Items));
        Assert.Equal("Imported 2 card(s) into E0001, E0002.", rig.Capture.StatusMessage);
    }

    [Fact]
    public async Task StopLeavesLaterScansInTheInbox()
    {
        // The recognizer finds nothing, but the point here is that no row is created at all.
        var rig = new CaptureRig(_ => []);
        rig.Capture.Start();
        rig.Capture.StopCommand.Execute(null);
        Assert.False(rig.Capture.IsCapturing);

        var late = rig.Drop("late.png");
        // The pause gives the inbox watcher time to act. The file must still be in the inbox
        // afterwards, with no row created.
        await Task.Delay(1500);
        Assert.True(File.Exists(late));
        Assert.Empty(rig.Capture.Items);
    }

    [Fact]
    public async Task RowsRouteByRecognitionAndMultiFeed()
    {
        // Scores 0.95 and 0.94 are too close to choose, so the row needs review. The
        // 176-pixel-wide image counts as a multi-feed. A throwing recognizer leaves the row
        // unresolved instead of failing the ingest.
        var rig = new CaptureRig(path => path.Contains("fails") ? throw new InvalidOperationException("engine died")
            : [CaptureRig.Card("a", 0.95), CaptureRig.Card("b", 0.94, "Lightning Helix")]);
        await rig.Capture.IngestAsync(rig.Image("close.png"));
        await rig.Capture.IngestAsync(rig.Image("two.png", multiFeed: true));
        await rig.Capture.IngestAsync(rig.Image("fails.png"));

        Assert.Equal([CardState.NeedsReview, CardState.MultiFeed, CardState.Unresolved], rig.Capture.Items.Select(r => r.State));
        // None of these states reaches the main window, which lists only confirmed rows.
        Assert.Empty(rig.Main.Rows);

        // Without a watch folder, Start refuses and asks for a folder.
        var notCapturing = new CaptureRig(_ => [], folderChosen: false);
        notCapturing.Capture.Start();
        Assert.False(notCapturing.Capture.IsCapturing);
        Assert.Contains("Choose a folder", notCapturing.Capture.StatusMessage);
    }

    [Fact]
    public async Task ReviewActionsRunThroughTheCardMachine()
    {
        // Scores of 0.5 and 0.4 are too low to auto-confirm, so both rows wait for review.
        var rig = new CaptureRig(_ => [CaptureRig.Card("a", 0.5), CaptureRig.Card("b", 0.4)]);
        await rig.Capture.IngestAsync(rig.Image("1.png"));
        await rig.Capture.IngestAsync(rig.Image("2.png"));
        var (first, second) = (rig.Capture.Items[0], rig.Capture.Items[1]);

        // The finish set by the foil toggle is carried into the card the main window receives on
        // confirm.
        rig.Capture.ToggleFoilCommand.Execute(first);
        Assert.Equal("foil", first.Finish);
        rig.Capture.ConfirmItemCommand.Execute(first);
        Assert.Equal(CardState.Confirmed, first.State);
        Assert.Equal(ScanFinish.Foil, Assert.Single(rig.Main.Rows).Card.Finish);

        // Reviewing a confirmed row returns it to NeedsReview.
        rig.Capture.ReviewItemCommand.Execute(first);
        Assert.Equal(CardState.NeedsReview, first.State);
        rig.Capture.SkipItemCommand.Execute(second);
        Assert.Equal(CardState.Skipped, second.State);

        // A row with no candidates cannot be confirmed and stays Unresolved.
        var empty = new CaptureRig(_ => []);
        await empty.Capture.IngestAsync(empty.Image("3.png"));
        empty.Capture.ConfirmItemCommand.Execute(empty.Capture.Items[0]);
        Assert.Equal(CardState.Unresolved, empty.Capture.Items[0].State);
    }

    [Fact]
    public async Task TheMainWindowListsEachRowConfirmedNowOnce()
    {
        var rig = new CaptureRig(_ => [CaptureRig.Card("bolt", 1.0)]);
        await rig.Capture.IngestAsync(rig.Image("auto.png"));
        var row = rig.Capture.Items[0];
        // Sending an auto-confirmed row back to review removes it from the main window, whose
        // status then reports that there are no cards.
        rig.Capture.ReviewItemCommand.Execute(row);
        Assert.Empty(rig.Main.Rows);
        Assert.StartsWith("No cards yet", rig.Main.StatusMessage);

        rig.Capture.ToggleFoilCommand.Execute(row);
        rig.Capture.ConfirmItemCommand.Execute(row);
        // Confirming again lists the row once, with its original order and the new finish.
        Assert.Equal((1, ScanFinish.Foil), (rig.Main.Rows.Single().Order, rig.Main.Rows[0].Card.Finish));

        rig.Capture.ReviewItemCommand.Execute(row);
        // Review followed by skip leaves the main window empty again.
        rig.Capture.SkipItemCommand.Execute(row);
        Assert.Empty(rig.Main.Rows);
    }

    [Fact]
    public async Task ExportsHandTheirCsvToTheSaveDialog()
    {
        // The three images end up as an auto-confirmed Bolt, a Shock held for review and then
        // skipped, and an unresolved blank.
        var rig = new CaptureRig(path => path.Contains("skip") ? [CaptureRig.Card("x", 0.5, "Shock")] : path.Contains("blank") ? [] : [CaptureRig.Card("bolt", 1.0)]);
        await rig.Capture.IngestAsync(rig.Image("keep.png"));
        await rig.Capture.IngestAsync(rig.Image("skip.png"));
        await rig.Capture.IngestAsync(rig.Image("blank.png"));
        rig.Capture.SkipItemCommand.Execute(rig.Capture.Items[1]);
        rig.Capture.ToggleFoilCommand.Execute(rig.Capture.Items[0]);

        await rig.Capture.ExportCsvCommand.ExecuteAsync(null);
        await rig.Capture.ExportManaboxCsvCommand.ExecuteAsync(null);

        // Both exports go to the same fake target, in the order they were called.
        var (raw, manabox) = (rig.SaveTarget.Saved[0], rig.SaveTarget.Saved[1]);
        Assert.EndsWith(".csv", raw.Name);
        // The raw export holds only the confirmed card, so the skipped Shock and the blank row are
        // left out.
        Assert.Equal(RawScanCsvExport.Generate([rig.Capture.Items[0].Card], "en"), raw.Content);
        Assert.DoesNotContain("Shock", raw.Content);
        Assert.StartsWith("spellbook-capture-manabox-", manabox.Name);
        // The ManaBox line holds the name, set, number, finish, quantity 1, candidate id and
        // condition, ending in CRLF.
        Assert.Equal(ManaboxCsvExport.Header + "\r\nLightning Bolt,m10,146,foil,1,bolt,NM\r\n", manabox.Content);
        // Both exports receive the same saved path from the fake, so the status after the second
        // one still reports one card.
        Assert.Equal("Exported 1 card(s) to /exports/scan.csv", rig.Capture.StatusMessage);
    }

    [Fact]
    public async Task FilterChipsCountTheRowsAndNarrowTheShownOnes()
    {
        // A foil uncommon from another set gives every chip group more than one value.
        var helix = new Candidate("helix", "Lightning Helix", "rav", "213", ScanFinish.Foil, 1.0, Rarity: "Uncommon");
        var rig = new CaptureRig(path => path.Contains("helix") ? [helix] : [CaptureRig.Card("bolt", 1.0)]);
        foreach (var name in new[] { "1.png", "helix.png", "3.png" })
        {
            await rig.Capture.IngestAsync(rig.Image(name));
        }

        string Chips() => string.Join(" | ", rig.Capture.FilterChips.Select(chip => chip.DisplayLabel));
        // Set chips show upper-cased codes, and rarity chips appear even with a count of zero. The
        // asterisk marks All as the active filter.
        Assert.Equal("All 3 * | Nonfoil 2 | Foil 1 | Review 0 | All sets 3 | M10 2 | RAV 1 | Common 2 | Uncommon 1 | Rare 0 | Mythic 0", Chips());

        rig.Capture.FilterCommand.Execute(ReviewRowFilterChip.FoilKey);
        Assert.Equal(["Lightning Helix"], rig.Capture.ShownItems.Select(row => row.Name));
        // A set filter key is the set prefix followed by the lower-case set code.
        rig.Capture.FilterCommand.Execute(ReviewRowFilterChip.SetPrefix + "m10");
        // A row ingested while the filter is active shows up if it matches, so ShownItems follows
        // Items rather than holding a snapshot.
        await rig.Capture.IngestAsync(rig.Image("4.png"));
        Assert.Equal([1, 3, 4], rig.Capture.ShownItems.Select(row => row.Order));
        rig.Capture.FilterCommand.Execute(ReviewRowFilterChip.AllKey);
        // With AllKey active, every row is shown in the same order as Items.
        Assert.Equal(rig.Capture.Items, rig.Capture.ShownItems);

        rig.Capture.ReviewItemCommand.Execute(rig.Capture.Items[0]);
        rig.Capture.ToggleFoilCommand.Execute(rig.Capture.Items[0]);
        rig.Capture.ConfirmItemCommand.Execute(rig.Capture.Items[0]);
        // Counts are recomputed after review commands. Foiling the first row moves it from Nonfoil
        // (3 to 2) to Foil (1 to 2), and confirming leaves no row in review.
        Assert.StartsWith("All 4 * | Nonfoil 2 | Foil 2 | Review 0 |", Chips());
    }

    [Fact]
    public async Task SignInStoresTheTokenAndShowsWhoSignedIn()
    {
        var rig = new CaptureRig(_ => []);
        await rig.Capture.SignInGoogleCommand.ExecuteAsync(null);
        // The fake sign-in returns "token-" followed by the provider name, plus a fixed account
        // for the label.
        Assert.Equal("Signed in as reader@example.test", rig.Capture.SignedInLabel);
        // The access token ends up in the token store, where later imports can read it.
        Assert.Equal("token-Google", await rig.Tokens.ReadAccessTokenAsync());
        Assert.False(rig.Capture.IsSigningIn);

        // A failing sign-in puts its message in the status and leaves no signed-in account.
        var refused = new CaptureRig(_ => [], signIn: new FakeSignIn(new OAuthSignInException("code expired")));
        await refused.Capture.SignInEmailCommand.ExecuteAsync(null);
        Assert.False(refused.Capture.HasSignedInEmail);
        Assert.Contains("code expired", refused.Capture.StatusMessage);
    }

    [Fact]
    public async Task ImportNeedsASignInAndAConfirmedRow()
    {
        var rig = new CaptureRig(path => path.Contains("auto") ? [CaptureRig.Card("bolt", 1.0)] : [CaptureRig.Card("a", 0.5)]);
        rig.Capture.Start();
        await rig.Capture.IngestAsync(rig.Image("review.png"));
        // Import checks for a sign-in first and stops with a prompt.
        await rig.Capture.ImportCommand.ExecuteAsync(null);
        Assert.Contains("Sign in", rig.Capture.StatusMessage);

        await rig.Capture.SignInGoogleCommand.ExecuteAsync(null);
        await rig.Capture.ImportCommand.ExecuteAsync(null);
        // With only a row under review, nothing is confirmed and the API is never called.
        Assert.Contains("Nothing confirmed", rig.Capture.StatusMessage);
        Assert.Empty(rig.Api.Imports);

        await rig.Capture.IngestAsync(rig.Image("auto.png"));
        await rig.Capture.ImportCommand.ExecuteAsync(null);
        var (session, request) = Assert.Single(rig.Api.Imports);
        var item = Assert.Single(session.Items);
        // The imported item carries the candidate id, its score, the desktop-scan source and a
        // count of 1, with the row's image path as its source.
        Assert.Equal(("bolt", 1.0, ScanSessionSources.DesktopScan, 1), (item.ScryfallId, item.Confidence, item.AddedBy, item.Count));
        Assert.Equal(rig.Capture.Items[1].ImagePath, item.SourcePath);
        Assert.Equal(("E0001", "NM"), (request.Location, request.DefaultCondition));
        // Only the imported row is marked; the row under review is not.
        Assert.Equal([false, true], rig.Capture.Items.Select(r => r.IsImported));
        Assert.Contains("Imported 1", rig.Capture.StatusMessage);

        // Once the API fails, the message from SpellBookApiException appears in the status.
        rig.Api.Failure = new SpellBookApiException("not_reviewing", "Session is not reviewing.");
        rig.Capture.ConfirmItemCommand.Execute(rig.Capture.Items[0]);
        await rig.Capture.ImportCommand.ExecuteAsync(null);
        Assert.Contains("Session is not reviewing.", rig.Capture.StatusMessage);
    }

    [Fact]
    public async Task DirectScanWithoutADriverShowsItsMessage()
    {
        var rig = new CaptureRig(_ => []);
        rig.Capture.Start();
        // The rig's scanner driver has no hardware, so Scan reports this and creates no row.
        await rig.Capture.ScanCommand.ExecuteAsync(null);
        Assert.Contains("No scanner driver", rig.Capture.StatusMessage);
        Assert.Empty(rig.Capture.Items);
    }

    [Fact]
    public async Task OnboardingCountsStepsAndStartsCapturing()
    {
        // With no folder and onboarding not yet done, onboarding is active, no step is ready and
        // capture cannot start.
        var rig = new CaptureRig(_ => [], folderChosen: false, onboardingDone: false);
        var onboarding = rig.Capture.Onboarding;
        Assert.True(onboarding.IsActive);
        Assert.Equal("0 of 3 ready", onboarding.ProgressLabel);
        Assert.False(onboarding.StartCapturingCommand.CanExecute(null));

        // The fake shell picks the rig's folder, which completes one step, and skipping the
        // account completes another.
        await onboarding.ChooseFolderCommand.ExecuteAsync(null);
        onboarding.SkipAccountCommand.Execute(null);
        Assert.Equal(2, onboarding.CompletedStepCount);
        // Copying the scanner setup sends text through the shell's clipboard, and that text
        // includes the inbox path.
        await onboarding.CopyScannerSetupCommand.ExecuteAsync(null);
        Assert.Contains(rig.Capture.ScannerInboxFolder, Assert.Single(rig.Shell.Copied));
        Assert.Contains("400 dpi", rig.Shell.Copied[0]);

        onboarding.StartCapturingCommand.Execute(null);
        Assert.False(onboarding.IsActive);
        Assert.True(rig.Capture.IsCapturing);
        // Starting capture saves the chosen folder and the finished onboarding flag to the rig's
        // settings file.
        var saved = new CaptureSettingsStore(Path.Combine(rig.Parent, "settings.json")).Load()!;
        Assert.Equal((rig.Parent, true), (saved.WatchFolder, saved.OnboardingCompleted));

        // Reopening probes the OCR engine factory. In the rig that factory throws, so the step
        // shows the exception's message.
        onboarding.ReopenCommand.Execute(null);
        Assert.True(onboarding.IsActive);
        await CaptureRig.Until(() => onboarding.OcrStepStatus == "No OCR engine in this test.");
        Assert.False(onboarding.OcrReady);
    }
}
