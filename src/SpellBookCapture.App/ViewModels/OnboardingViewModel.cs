/*
 * Runs a three-step setup wizard (local image folder, scanner path, optional account) whose state
 * is almost entirely derived from a host ContinuousCaptureViewModel, with OCR status shown
 * alongside. Its commands mostly forward to the host, and the only state it keeps itself is
 * IsActive and AccountSkipped. While active, it listens to the host's PropertyChanged and
 * re-raises every derived property so bindings refresh. While inactive, host changes are ignored.
 * Turning IsActive on or off starts or stops the host's readiness watch, and Dispose removes the
 * host subscription.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SpellBookCapture.App.ViewModels;

public sealed partial class OnboardingViewModel : ViewModelBase, IDisposable
{
    public const int TotalSteps = 3;

    private readonly ContinuousCaptureViewModel _host;

    /// <summary>
    /// Assigning the backing field directly bypasses OnIsActiveChanged, so even with startActive
    /// true the readiness watch is not started here and no refresh is raised; that happens only
    /// when IsActive is later set through the property.
    /// </summary>
    public OnboardingViewModel(ContinuousCaptureViewModel host, bool startActive)
    {
        _host = host;
        _isActive = startActive;
        // This handler keeps the host referencing this object until Dispose removes it.
        _host.PropertyChanged += OnHostPropertyChanged;
    }

    /// <summary>
    /// A null, empty or whitespace-only parent folder all count as not chosen.
    /// </summary>
    public bool FolderChosen => !string.IsNullOrWhiteSpace(_host.ParentFolder);
    public string RecommendedParentFolder => _host.RecommendedParentFolder;

    public string FolderStepStatus => FolderChosen
        ? "Local image folders will be created under " + _host.ParentFolder + "."
        : "Recommended: " + RecommendedParentFolder;

    // Direct WIA scanning needs no inbox or scanner output folder.
    public string ScannerInboxFolder => _host.ScannerInboxFolder;
    public int ScannerInboxFileCount => _host.ScannerInboxFileCount;
    public bool ScannerScansDetected => ScannerInboxFileCount > 0;
    /// <summary>
    /// The step counts as done either when the host scans directly, whatever the inbox holds, or
    /// when the inbox has at least one file.
    /// </summary>
    public bool ScannerStepDone => _host.DriveScannerDirectly || ScannerScansDetected;

    public string ScannerStepTitle => _host.DriveScannerDirectly
        ? "Use direct WIA scanning"
        : "Connect scanner output";

    public string ScannerStepStatus
    {
        get
        {
            if (_host.DriveScannerDirectly)
            {
                return FolderChosen
                    ? "Direct WIA is selected. Start capture, then use Scan to pull pages straight into the current local folder."
                    : "Direct WIA is selected. Choose a local image folder first, then Start capture and use Scan.";
            }

            // For example, with direct scanning off and a host count of 2, this reads "2 scan(s)
            // waiting in your scanner output folder. The scanner path is connected."
            return ScannerScansDetected
                ? ScannerInboxFileCount + " scan(s) waiting in your scanner output folder. The scanner path is connected."
                : "Set PaperStream or ClickScan to save color images into " + ScannerInboxFolder + ", then scan one test card.";
        }
    }

    public bool AccountConnected => _host.HasSignedInEmail;

    // Account is optional: done once connected, or once the user moves on.
    public bool AccountStepDone => AccountConnected || AccountSkipped;

    /// <summary>
    /// Visibility does not affect AccountStepDone, so a hidden account step still needs a
    /// connection or a skip before it counts.
    /// </summary>
    public bool AccountStepVisible => _host.HasAccount;
    public bool IsSigningIn => _host.IsSigningIn;

    public string AccountStatus => AccountConnected
        ? _host.SignedInLabel
        : (AccountSkipped
            ? "Skipped. CSV export still works."
            : "Optional. Sign in only when you want to import reviewed scans directly into SpellBook.");

    public bool OcrReady => _host.OcrReady;
    public string OcrStepStatus => _host.OcrHealthStatus;

    [ObservableProperty]
    private bool _isActive;

    /// <summary>
    /// Skipping lives only in this view model and is not sent to the host; the attributes re-raise
    /// the dependents that read it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccountStepDone))]
    [NotifyPropertyChangedFor(nameof(AccountStatus))]
    [NotifyPropertyChangedFor(nameof(CompletedStepCount))]
    [NotifyPropertyChangedFor(nameof(ProgressLabel))]
    private bool _accountSkipped;

    /// <summary>
    /// Changes made on the host while inactive were never forwarded, so activation re-raises
    /// everything at once.
    /// </summary>
    partial void OnIsActiveChanged(bool value)
    {
        if (value)
        {
            _host.StartOnboardingReadinessWatch();
            RaiseHostDerived();
            return;
        }

        _host.StopOnboardingReadinessWatch();
    }

    /// <summary>
    /// OCR readiness is not one of the counted steps. For example, with a folder chosen, direct WIA
    /// on and the account neither connected nor skipped, this gives 1 + 1 + 0 = 2, shown as "2 of 3
    /// ready".
    /// </summary>
    public int CompletedStepCount =>
        (FolderChosen ? 1 : 0) +
        (ScannerStepDone ? 1 : 0) +
        (AccountStepDone ? 1 : 0);

    public string ProgressLabel => $"{CompletedStepCount} of {TotalSteps} ready";

    /// <summary>
    /// Only the folder gates starting; scanner and account steps may stay incomplete.
    /// </summary>
    public bool CanStartCapturing => FolderChosen;

    public string PrimaryHint => FolderChosen
        ? "Ready to start. Scanner setup and account sign-in can be finished anytime."
        : "Choose where scans are saved to get started.";

    [RelayCommand]
    private void UseRecommendedFolder() => _host.UseParentFolder(RecommendedParentFolder);

    [RelayCommand]
    private Task ChooseFolderAsync() => _host.ChangeFolderAsync();

    [RelayCommand]
    private Task CopyScannerSetupAsync() => _host.CopySetupChecklistAsync();

    [RelayCommand]
    private void OpenRicohDownloads() => _host.OpenRicohDownloads();

    [RelayCommand]
    private void OpenScannerInbox() => _host.OpenScannerInbox();

    /// <summary>
    /// Reads no new data itself; it just re-raises the host-derived values so the current inbox
    /// count shows up.
    /// </summary>
    [RelayCommand]
    private void CheckForScans() => RaiseHostDerived();

    [RelayCommand]
    private Task SignInGoogleAsync() => _host.SignInGoogleCommand.ExecuteAsync(null);

    [RelayCommand]
    private Task SignInEmailAsync() => _host.SignInEmailCommand.ExecuteAsync(null);

    [RelayCommand]
    private void SkipAccount() => AccountSkipped = true;

    /// <summary>
    /// The enabled state is re-evaluated only when RaiseHostDerived calls NotifyCanExecuteChanged.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStartCapturing))]
    private void StartCapturing()
    {
        // Completion is recorded before capture starts, and deactivating afterwards stops the
        // readiness watch.
        _host.MarkOnboardingCompleted();
        _host.Start();
        IsActive = false;
    }

    [RelayCommand]
    private void SkipSetup()
    {
        _host.MarkOnboardingCompleted();
        IsActive = false;
    }

    [RelayCommand]
    public void Reopen() => IsActive = true;

    private void OnHostPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Without this guard, every host property change would re-raise all derived properties
        // even while the wizard is hidden.
        if (IsActive) RaiseHostDerived();
    }

    private void RaiseHostDerived()
    {
        OnPropertyChanged(nameof(FolderChosen));
        OnPropertyChanged(nameof(FolderStepStatus));
        OnPropertyChanged(nameof(ScannerInboxFolder));
        OnPropertyChanged(nameof(ScannerInboxFileCount));
        OnPropertyChanged(nameof(ScannerScansDetected));
        OnPropertyChanged(nameof(ScannerStepDone));
        OnPropertyChanged(nameof(ScannerStepTitle));
        OnPropertyChanged(nameof(ScannerStepStatus));
        OnPropertyChanged(nameof(AccountConnected));
        OnPropertyChanged(nameof(AccountStepDone));
        OnPropertyChanged(nameof(AccountStepVisible));
        OnPropertyChanged(nameof(AccountStatus));
        OnPropertyChanged(nameof(IsSigningIn));
        OnPropertyChanged(nameof(OcrReady));
        OnPropertyChanged(nameof(OcrStepStatus));
        OnPropertyChanged(nameof(CompletedStepCount));
        OnPropertyChanged(nameof(ProgressLabel));
        OnPropertyChanged(nameof(CanStartCapturing));
        OnPropertyChanged(nameof(PrimaryHint));
        // Property notifications alone do not refresh a command's CanExecute, so this explicit
        // call is needed.
        StartCapturingCommand.NotifyCanExecuteChanged();
    }

    public void Dispose() => _host.PropertyChanged -= OnHostPropertyChanged;
}
