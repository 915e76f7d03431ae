/*
 * Images saved to the scanner inbox, or scanned directly, become rows for one bin at a time. Each
 * row is added on the UI thread, checked for a multi-feed and recognised on a worker thread, then
 * settled back on the UI thread. Every row event and batch event goes through Apply or Send, which
 * also refresh the rows handed to the main window, the filter chips, the shown rows and the
 * capture flags. Start must come before NextBin or ScanAsync. ImportAsync stops capture and sends
 * one import per bin. The fields _batch, _order and _handedOver are read and written on the UI
 * thread.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SpellBookCapture.App.Services;
using SpellBookCapture.Core;
using SpellBookCapture.Core.Import;
using SpellBookCapture.Core.Recognizer;
using SpellBookCapture.Core.Scanner;
using SpellBookCapture.Core.Services;

namespace SpellBookCapture.App.ViewModels;

/// <summary>
/// The continuous capture window: images that land in the scanner inbox become rows in the current
/// bin, each routed by its <see cref="CardMachine"/>; the batch as a whole goes through
/// <see cref="BatchMachine"/>. Confirmed cards are handed to the main window.
/// </summary>
public sealed partial class ContinuousCaptureViewModel : ViewModelBase, IDisposable
{
    public const string RicohDownloadsUrl = "https://www.pfu.ricoh.com/global/scanners/downloads/";

    /// <summary>
    /// Every new row starts with this finish; ToggleFoil is the only way a row changes it.
    /// </summary>
    private const ScanFinish SessionFinish = ScanFinish.Nonfoil;

    private readonly CaptureServices _services;
    private readonly IUiDispatcher _ui;
    private readonly ICsvSaveTarget _saveTarget;
    private readonly IWindowShell _window;
    private CaptureSettings _settings;
    /// <summary>
    /// The whole batch state lives here and is replaced only in Send, so IsCapturing and BinLabel
    /// always reflect the last transition.
    /// </summary>
    private BatchTransition _batch = BatchMachine.Initial();
    private ScanInboxWatcher? _inbox;
    private Timer? _readinessWatch;
    /// <summary>
    /// Incremented on the UI thread for each ingested row and never reset, so Order values stay
    /// unique across bins and batches in this window; ToReviewSessionItem relies on that for item
    /// ids.
    /// </summary>
    private int _order;
    /// <summary>
    /// The confirmed cards last passed to ConfirmedCardsChanged, kept so Apply only notifies when
    /// the list actually differs.
    /// </summary>
    private List<RawScanCard> _handedOver = [];
    /// <summary>
    /// Starts as All; Filter replaces it and ApplyFilter reads it for both the chips' active flag
    /// and the shown rows.
    /// </summary>
    private string _filterKey = ReviewRowFilterChip.AllKey;

    public ContinuousCaptureViewModel(CaptureServices services, IUiDispatcher ui, ICsvSaveTarget saveTarget, IWindowShell window)
    {
        _services = services;
        _ui = ui;
        _saveTarget = saveTarget;
        _window = window;
        _settings = services.Settings;
        // A settings problem takes precedence over the start hint.
        _statusMessage = services.SettingsProblem ?? "Press Start, then scan into " + ScannerInboxFolder + ".";
        Onboarding = new OnboardingViewModel(this, startActive: !_settings.OnboardingCompleted);
        if (Onboarding.IsActive)
        {
            StartOnboardingReadinessWatch();
        }

        // Runs without being awaited; CheckOcrAsync marshals its result back through the
        // dispatcher, so the constructor returns before the engine check finishes.
        _ = Task.Run(CheckOcrAsync);
        // Builds the fixed chips with zero counts so the filter bar is populated before any scan.
        ApplyFilter();
    }

    /// <summary>
    /// Every row in scan order; ShownItems is kept as the filtered subsequence of this list.
    /// </summary>
    public ObservableCollection<ContinuousScanRowViewModel> Items { get; } = new();

    /// <summary>The rows the active filter chip matches, in scan order.</summary>
    public ObservableCollection<ContinuousScanRowViewModel> ShownItems { get; } = new();

    public ObservableCollection<ReviewRowFilterChip> FilterChips { get; } = new();

    public OnboardingViewModel Onboarding { get; }

    [ObservableProperty] private string _statusMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSignedInEmail), nameof(SignedInLabel))]
    private string? _signedInEmail;

    [ObservableProperty] private bool _isSigningIn;
    [ObservableProperty] private bool _ocrReady;
    [ObservableProperty] private string _ocrHealthStatus = "Checking the OCR engine…";

    /// <summary>Blank until a folder is chosen.</summary>
    public string ParentFolder => _settings.WatchFolder;

    public string RecommendedParentFolder
    {
        get
        {
            var pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            // Falls back to the user profile when the Pictures folder path comes back blank.
            return Path.Combine(string.IsNullOrWhiteSpace(pictures) ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : pictures, "SpellBook Capture");
        }
    }

    /// <summary>
    /// An explicit inbox setting wins; otherwise the inbox is "Scanner Inbox" under the chosen
    /// folder, or under the recommended folder while none is chosen.
    /// </summary>
    public string ScannerInboxFolder => !string.IsNullOrWhiteSpace(_settings.ScannerInboxFolder)
        ? _settings.ScannerInboxFolder
        : Path.Combine(string.IsNullOrWhiteSpace(ParentFolder) ? RecommendedParentFolder : ParentFolder, "Scanner Inbox");

    public int ScannerInboxFileCount => ScanInboxWatcher.CountImages(ScannerInboxFolder);

    public bool DriveScannerDirectly => _settings.DriveScannerDirectly;

    public bool HasSignedInEmail => SignedInEmail is not null;

    public bool HasAccount => _services.SignIn is not null;

    public string SignedInLabel => HasSignedInEmail ? "Signed in as " + SignedInEmail : "Not signed in.";

    public bool IsCapturing => _batch.State is BatchState.CapturingLive or BatchState.CapturingExporting;

    public string BinLabel => _batch.Context.BinLabel;

    private string BinFolder => Path.Combine(ParentFolder, BinLabel);

    public void UseParentFolder(string path)
    {
        SaveSettings(_settings with { WatchFolder = path });
        // ScannerInboxFolder and its file count depend on WatchFolder only when no explicit inbox
        // is set, but both are raised so bindings re-read them either way.
        OnPropertyChanged(nameof(ParentFolder));
        OnPropertyChanged(nameof(ScannerInboxFolder));
        OnPropertyChanged(nameof(ScannerInboxFileCount));
    }

    public async Task ChangeFolderAsync()
    {
        if (await _window.PickFolderAsync("Choose where scans are saved") is { } folder)
        {
            UseParentFolder(folder);
        }
    }

    public void MarkOnboardingCompleted() => SaveSettings(_settings with { OnboardingCompleted = true });

    public async Task CopySetupChecklistAsync()
    {
        var resolution = ScanResolutions.FromDpi(_settings.ScanResolutionDpi);
        await _window.CopyTextAsync(string.Join(Environment.NewLine,
            "SpellBook Capture scanner setup",
            "- Save scans to: " + ScannerInboxFolder,
            "- Color mode: color",
            $"- Resolution: {resolution.Label()} ({resolution.DisplayValue()})",
            $"- Feed: {(_settings.DirectScanFeederMode ? "document feeder" : "flatbed")}, {(_settings.DuplexScanning ? "duplex" : "front side only")}"));
        StatusMessage = "Scanner setup checklist copied to the clipboard.";
    }

    public void OpenRicohDownloads() => _window.Open(RicohDownloadsUrl);

    public void OpenScannerInbox()
    {
        Directory.CreateDirectory(ScannerInboxFolder);
        _window.Open(ScannerInboxFolder);
    }

    /// <summary>Re-reads the inbox count every couple of seconds while onboarding is shown.</summary>
    public void StartOnboardingReadinessWatch()
    {
        // The timer callback runs off the UI thread, so the notification goes through the
        // dispatcher; it fires at once and then every two seconds, and ??= keeps a second call
        // from starting another timer.
        _readinessWatch ??= new Timer(_ => _ui.InvokeAsync(() => OnPropertyChanged(nameof(ScannerInboxFileCount))), null, TimeSpan.Zero, TimeSpan.FromSeconds(2));
    }

    public void StopOnboardingReadinessWatch()
    {
        _readinessWatch?.Dispose();
        _readinessWatch = null;
    }

    /// <summary>Opens the batch's current bin and takes every image that lands in the inbox. A second Start does nothing.</summary>
    [RelayCommand]
    public void Start()
    {
        // Returning early here keeps a second inbox watcher from being created over the first.
        if (IsCapturing)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(ParentFolder))
        {
            StatusMessage = "Choose a folder for your scans before starting.";
            return;
        }

        // A reviewed batch is closed before a new capture loop opens.
        if (Send(new StartContinuous()) is not BatchState.CapturingLive)
        {
            Send(new NewBatch());
            Send(new StartContinuous());
        }

        // The bin folder must exist before the watcher starts moving files into it.
        Directory.CreateDirectory(BinFolder);
        // The destination is a lambda, not a fixed path, so after NextBin later files move into
        // the new bin without recreating the watcher.
        _inbox = new ScanInboxWatcher(ScannerInboxFolder, () => BinFolder, path => _ = IngestAsync(path));
        StatusMessage = $"Capturing into {BinFolder}. Scans saved to {ScannerInboxFolder} appear here.";
    }

    /// <summary>Ends the capture loop; images saved to the inbox afterwards stay there until Start.</summary>
    [RelayCommand]
    private void Stop()
    {
        // StopCapture sends StopContinuous and disposes the watcher, so files arriving later stay
        // in the inbox.
        StopCapture();
        StatusMessage = "Capture stopped. New scans wait in the scanner inbox until Start.";
    }

    /// <summary>Switches the capture loop to the next bin: later scans move into its folder and their rows carry its label.</summary>
    [RelayCommand]
    private void NextBin()
    {
        if (!IsCapturing)
        {
            StatusMessage = "Press Start before switching to the next bin.";
            return;
        }

        // BinLabel changes with this transition, so the folder created next and the label of later
        // rows both follow the new bin.
        Send(new NextBatch());
        Directory.CreateDirectory(BinFolder);
        StatusMessage = $"Capturing into bin {BinLabel} ({BinFolder}).";
    }

    [RelayCommand]
    private async Task ScanAsync()
    {
        if (!IsCapturing)
        {
            StatusMessage = "Press Start before scanning.";
            return;
        }

        // Direct scans write straight into the current bin folder rather than the inbox.
        var result = await _services.Scanner.ScanAsync(new ScanRequest(
            BinFolder, ScanResolutions.FromDpi(_settings.ScanResolutionDpi), _settings.DuplexScanning, _settings.DirectScanFeederMode));
        if (!result.Succeeded)
        {
            StatusMessage = result.Error ?? "The scan failed.";
            return;
        }

        // All images of one scan are ingested concurrently; each gets its Order when its own
        // UI-thread add runs.
        await Task.WhenAll(result.ImagePaths.Select(IngestAsync));
    }

    /// <summary>Adds the image as a row, then checks it for a multi-feed and recognises it off the UI thread.</summary>
    internal async Task IngestAsync(string path)
    {
        ContinuousScanRowViewModel? row = null;
        await _ui.InvokeAsync(() =>
        {
            // The bin label is captured when the row is created, so a NextBin during recognition
            // does not move this row.
            row = new ContinuousScanRowViewModel(++_order, BinLabel, path,
                CardMachine.Initial(new CardInput(ScanId: Path.GetFileName(path))), SessionFinish, _settings.DefaultCondition);
            Items.Add(row);
            ApplyFilter();
        });

        // Multi-feed detection and recognition run on the thread pool; only the resulting event
        // comes back to the UI thread.
        var outcome = await Task.Run<CardEvent>(async () =>
        {
            // A suspected multi-feed skips recognition entirely and becomes its own card event.
            if (MultiFeedDetector.LooksLikeMultiFeed(path))
            {
                return new DetectedMultiFeed();
            }

            try
            {
                return new Recognized((await _services.Recognizer.RecognizeAsync(new RecognitionRequest(path))).Candidates);
            }
            catch (Exception ex)
            {
                CaptureLog.Error("Recognition failed for " + path, ex);
                // A recognition failure is logged and treated as no candidates, so the row still
                // reaches a settled state instead of staying in its initial one.
                return new Recognized([]);
            }
        });

        await _ui.InvokeAsync(() =>
        {
            // row was assigned inside the first InvokeAsync, which is awaited before this point.
            var state = Apply(row!, outcome);
            // Every ingested card adds exactly one to the batch: a row that auto-confirmed counts
            // as confirmed; any other outcome, including a multi-feed or no match, counts as
            // needing review.
            Send(new LiveCardIngested(
                ConfirmedDelta: state == CardState.AutoConfirmed ? 1 : 0,
                NeedsReviewDelta: state == CardState.AutoConfirmed ? 0 : 1));
        });
    }

    [RelayCommand]
    private void ConfirmItem(ContinuousScanRowViewModel row)
    {
        // An explicit choice wins over the top candidate; with neither, the row is left unchanged.
        if ((row.Context.Chosen ?? row.Context.Candidates.FirstOrDefault()) is not { } guess)
        {
            StatusMessage = "Nothing to confirm: this scan has no match yet.";
            return;
        }

        Apply(row, new Confirm(guess));
    }

    [RelayCommand]
    private void SkipItem(ContinuousScanRowViewModel row) => Apply(row, new Skip());

    /// <summary>
    /// Flips between Foil and Nonfoil; any other finish becomes Foil.
    /// </summary>
    [RelayCommand]
    private void ToggleFoil(ContinuousScanRowViewModel row) =>
        Apply(row, new SetFinish(row.CardFinish == ScanFinish.Foil ? ScanFinish.Nonfoil : ScanFinish.Foil));

    /// <summary>
    /// Sends Unconfirm through the row's machine, which can move a confirmed row back out of
    /// ConfirmedRows and so change the cards handed over.
    /// </summary>
    [RelayCommand]
    private void ReviewItem(ContinuousScanRowViewModel row) => Apply(row, new Unconfirm());

    /// <summary>The rows with a confirmed printing: auto-matched, confirmed or reviewed.</summary>
    private IEnumerable<ContinuousScanRowViewModel> ConfirmedRows =>
        Items.Where(row => row.State is CardState.AutoConfirmed or CardState.Confirmed or CardState.Reviewed);

    /// <summary>
    /// Routes the event through the row's card machine, then hands the cards confirmed now to the main
    /// window whenever they changed, and refreshes the filter chips and the shown rows.
    /// </summary>
    private CardState Apply(ContinuousScanRowViewModel row, CardEvent @event)
    {
        // The row's own machine decides the new state; this method only propagates its effects.
        var state = row.Apply(@event);
        var confirmed = ConfirmedRows.Select(r => r.Card).ToList();
        // Compared element by element in row order, so skipping a row that was never confirmed,
        // for instance, causes no notification.
        if (!confirmed.SequenceEqual(_handedOver))
        {
            _handedOver = confirmed;
            _services.ConfirmedCardsChanged(confirmed);
        }

        ApplyFilter();
        return state;
    }

    /// <summary>Makes the chip's key the one active filter.</summary>
    [RelayCommand]
    private void Filter(string key)
    {
        // Any string is accepted as a key; one that Matches does not recognise matches every row,
        // like All.
        _filterKey = key;
        ApplyFilter();
    }

    /// <summary>
    /// Rebuilds the chips with the count of rows each matches (one chip per set code among the rows), then
    /// shows the rows the active key matches, keeping the rows already shown in place.
    /// </summary>
    private void ApplyFilter()
    {
        (string Key, string Label)[] chips =
        [
            (ReviewRowFilterChip.AllKey, "All"), (ReviewRowFilterChip.NonfoilKey, "Nonfoil"), (ReviewRowFilterChip.FoilKey, "Foil"),
            (ReviewRowFilterChip.ReviewKey, "Review"), (ReviewRowFilterChip.AllSetsKey, "All sets"),
            .. Items.Select(row => row.SetCode).Where(code => code.Length > 0).Distinct().Order(StringComparer.Ordinal)
                .Select(code => (ReviewRowFilterChip.SetPrefix + code, code)),
            (ReviewRowFilterChip.CommonKey, "Common"), (ReviewRowFilterChip.UncommonKey, "Uncommon"),
            (ReviewRowFilterChip.RareKey, "Rare"), (ReviewRowFilterChip.MythicKey, "Mythic"),
        ];
        // Chips are rebuilt on every call in a fixed order: the general chips, then one chip per
        // distinct non-empty set code sorted ordinally, then the rarities. Each chip carries the
        // count of all rows its key matches, not just the shown ones.
        FilterChips.Clear();
        foreach (var (key, label) in chips)
        {
            FilterChips.Add(ReviewRowFilterChip.Create(key, label, Items.Count(row => Matches(row, key)), _filterKey));
        }

        // The target list, in Items order.
        var shown = Items.Where(row => Matches(row, _filterKey)).ToList();
        // Pass one removes rows that no longer match, walking backwards so removals don't shift
        // indices still to be visited.
        for (var i = ShownItems.Count - 1; i >= 0; i--)
        {
            if (!shown.Contains(ShownItems[i]))
            {
                ShownItems.RemoveAt(i);
            }
        }

        // Pass two inserts missing rows where they belong; for example, target [A,B,C] over [A,C]
        // inserts B at index 1, while A and C stay as they are.
        for (var i = 0; i < shown.Count; i++)
        {
            if (i == ShownItems.Count || ShownItems[i] != shown[i])
            {
                ShownItems.Insert(i, shown[i]);
            }
        }
    }

    /// <summary>All and All sets match every row; AllSetsKey is tested before SetPrefix, which it starts with.</summary>
    private static bool Matches(ContinuousScanRowViewModel row, string key) => key switch
    {
        ReviewRowFilterChip.NonfoilKey => row.CardFinish == ScanFinish.Nonfoil,
        ReviewRowFilterChip.FoilKey => row.CardFinish == ScanFinish.Foil,
        ReviewRowFilterChip.ReviewKey => row.NeedsReview,
        ReviewRowFilterChip.AllSetsKey => true,
        _ when key.StartsWith(ReviewRowFilterChip.SetPrefix, StringComparison.Ordinal) =>
            string.Equals(row.SetCode, key[ReviewRowFilterChip.SetPrefix.Length..], StringComparison.OrdinalIgnoreCase),
        _ when key.StartsWith(ReviewRowFilterChip.RarityPrefix, StringComparison.Ordinal) =>
            row.Rarity == key[ReviewRowFilterChip.RarityPrefix.Length..],
        _ => true,
    };

    [RelayCommand]
    private Task ExportCsvAsync()
    {
        // The raw export includes every row that was not skipped, including rows still awaiting
        // review.
        var cards = Items.Where(row => row.Status != ScanStatus.Skipped).Select(row => row.Card).ToList();
        return ExportAsync(new ExportRawCsv(), cards.Count, RawScanCsvExport.SuggestedFilename(Today), RawScanCsvExport.Generate(cards, "en"));
    }

    /// <summary>Writes the confirmed rows as a ManaBox import.</summary>
    [RelayCommand]
    private Task ExportManaboxCsvAsync()
    {
        // Rows already imported are still included here, since ConfirmedRows ignores IsImported.
        var cards = ConfirmedRows.Select(row => row.ManaboxCard).ToList();
        return ExportAsync(new ExportManaboxCsv(), cards.Count, ManaboxCsvExport.SuggestedFilename(Today), ManaboxCsvExport.Generate(cards));
    }

    /// <summary>
    /// Local date, formatted as year-month-day digits regardless of the UI culture, for the
    /// suggested file names.
    /// </summary>
    private static string Today => DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Hands the CSV to the save dialog, with the batch's export request and completion around it.</summary>
    private async Task ExportAsync(BatchEvent request, int count, string suggestedFileName, string csv)
    {
        // The batch enters its export state before the dialog opens, and ExportDone follows
        // whether the user saved or cancelled.
        Send(request);
        var savedTo = await _saveTarget.SaveAsync(suggestedFileName, csv);
        Send(new ExportDone());
        StatusMessage = savedTo is null ? "Export cancelled." : $"Exported {count} card(s) to {savedTo}";
    }

    [RelayCommand]
    private Task SignInGoogleAsync() => SignInAsync(OAuthProvider.Google);

    [RelayCommand]
    private Task SignInEmailAsync() => SignInAsync(OAuthProvider.Code);

    private async Task SignInAsync(OAuthProvider provider)
    {
        // Without a sign-in service the commands do nothing and leave the status unchanged.
        if (_services.SignIn is null)
        {
            return;
        }

        IsSigningIn = true;
        try
        {
            var result = await _services.SignIn.SignInAsync(provider);
            // The token is stored before the email is set, so a failed write keeps the window
            // signed out and reports the failure.
            await _services.Tokens.WriteAccessTokenAsync(result.AccessToken);
            SignedInEmail = result.Email;
            StatusMessage = SignedInLabel;
        }
        catch (Exception ex)
        {
            CaptureLog.Error("Sign-in failed", ex);
            StatusMessage = "Sign-in failed: " + ex.Message;
        }
        finally
        {
            IsSigningIn = false;
        }
    }

    /// <summary>Stops the capture loop and imports the confirmed rows, one session per bin, each into its own bin.</summary>
    [RelayCommand]
    private async Task ImportAsync()
    {
        if (!HasSignedInEmail)
        {
            StatusMessage = "Sign in before importing scans.";
            return;
        }

        // Capture stops first so no new rows arrive while the import runs.
        StopCapture();
        // Rows imported by an earlier run are left out, so a retry after a partial failure resends
        // only the rest.
        var confirmed = ConfirmedRows.Where(row => !row.IsImported).ToList();
        // Totals go to the batch before StartImport so its transition can see whether anything is
        // confirmed.
        Send(new RollupChanged(Items.Count, confirmed.Count, Items.Count(row => row.NeedsReview)));
        // A batch left in any state other than Importing means there is nothing to send.
        if (Send(new StartImport()) is not BatchState.Importing)
        {
            StatusMessage = "Nothing confirmed to import yet.";
            return;
        }

        // One group per bin label; the label becomes the import location for that group.
        var bins = confirmed.GroupBy(row => row.Bin).ToList();
        try
        {
            var (importedCount, sessionId) = (0, "");
            foreach (var bin in bins)
            {
                var result = await _services.Api.ImportReviewedSessionAsync(new ReviewSession(bin.Select(ToReviewSessionItem)),
                    new ImportRequest(bin.Key, _settings.DefaultCondition, _settings.DefaultAcquisitionCost, _settings.WorkspaceId));
                (importedCount, sessionId) = (importedCount + result.ImportedCount, result.SessionId);
                // Marked as each bin's call returns, so if a later bin fails the earlier bins stay
                // marked and are skipped next time.
                foreach (var row in bin)
                {
                    row.IsImported = true;
                }
            }

            // The session id is the last bin's; the second value counts rows not imported in this
            // run, e.g. 10 rows with 6 confirmed gives 4.
            Send(new ImportSucceeded(sessionId, Items.Count - confirmed.Count));
            StatusMessage = $"Imported {importedCount} card(s) into {string.Join(", ", bins.Select(bin => bin.Key))}.";
        }
        catch (Exception ex) when (ex is SpellBookApiException or HttpRequestException)
        {
            // Only API and HTTP failures are reported here; any other exception propagates to the
            // command.
            Send(new ImportFailed());
            StatusMessage = "Import failed: " + ex.Message;
        }
    }

    private static ReviewSessionItem ToReviewSessionItem(ContinuousScanRowViewModel row)
    {
        var card = row.Card;
        // Bin label plus Order gives unique ids, e.g. Order 7 in bin X gives "X-7". Count is
        // always 1 per scan row, confidence is 0 without a chosen candidate, and NeedsReview is
        // false because only confirmed rows are converted.
        return new ReviewSessionItem(
            ItemId: $"{row.Bin}-{row.Order}",
            SourcePath: row.ImagePath,
            OriginalName: row.ScanFile,
            ScryfallId: card.ScryfallId,
            Name: card.Name,
            SetCode: card.SetCode,
            CollectorNumber: card.CollectorNumber,
            Finish: row.Finish,
            Count: 1,
            Confidence: row.Context.Chosen?.Score ?? 0,
            AddedBy: ScanSessionSources.DesktopScan,
            FrameRef: row.ImagePath,
            NeedsReview: false);
    }

    private void StopCapture()
    {
        // Sent even when not capturing; the watcher is then disposed and cleared so Start can
        // create a new one.
        Send(new StopContinuous());
        _inbox?.Dispose();
        _inbox = null;
    }

    private BatchState Send(BatchEvent @event)
    {
        // Each transition takes the current state and context and replaces both.
        _batch = BatchMachine.Transition(_batch.State, _batch.Context, @event);
        // Both properties derive from _batch, so any transition may change them.
        OnPropertyChanged(nameof(IsCapturing));
        OnPropertyChanged(nameof(BinLabel));
        return _batch.State;
    }

    private void SaveSettings(CaptureSettings settings)
    {
        // The in-memory copy changes first, so the properties read afterwards see the new values.
        _settings = settings;
        _services.SettingsStore.Save(settings);
    }

    /// <summary>Tries the OCR engine once; its message is the readiness status when it can't start.</summary>
    private async Task CheckOcrAsync()
    {
        var (status, ready) = ("OCR ready.", true);
        try
        {
            // The engine is created and disposed at once; only whether construction throws
            // matters, and its exception message becomes the status.
            using var engine = _services.OcrEngineFactory();
        }
        catch (Exception ex)
        {
            (status, ready) = (ex.Message, false);
        }

        // Both properties are set together on the UI thread.
        await _ui.InvokeAsync(() => (OcrHealthStatus, OcrReady) = (status, ready));
    }

    public void Dispose()
    {
        // Stops the timer, watcher and onboarding without sending StopContinuous to the batch.
        StopOnboardingReadinessWatch();
        _inbox?.Dispose();
        Onboarding.Dispose();
    }
}
