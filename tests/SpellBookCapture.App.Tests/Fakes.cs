/*
 * Test doubles and a shared harness for the app tests. The fakes record what they receive (saved
 * CSVs, copied text, opened targets, imports) and answer with fixed values or configured failures,
 * so tests can assert on both sides. CaptureRig wires a real ContinuousCaptureViewModel and
 * CaptureServices to these fakes, a temporary folder, an inline dispatcher and a
 * MainWindowViewModel. It also offers helpers to build candidates, write test images, drop them
 * into the scanner inbox and poll until a condition holds.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SpellBookCapture.App.Services;
using SpellBookCapture.App.ViewModels;
using SpellBookCapture.Core;
using SpellBookCapture.Core.Import;
using SpellBookCapture.Core.Ocr;
using SpellBookCapture.Core.Recognizer;
using SpellBookCapture.Core.Scanner;

namespace SpellBookCapture.App.Tests;

/// <summary>
/// The delegate chooses candidates from the image path, so tests route results by file name.
/// </summary>
internal sealed class FakeRecognizer(Func<string, IReadOnlyList<Candidate>> answer) : IRecognizer
{
    public Task<RecognitionResult> RecognizeAsync(RecognitionRequest request, CancellationToken cancellationToken = default) =>
        Task.FromResult(new RecognitionResult(answer(request.ImagePath)));
}

/// <summary>
/// Every call is recorded. The returned path is the default one, or null to act like a cancelled
/// dialog.
/// </summary>
internal sealed class FakeSaveTarget(string? savedTo = "/exports/scan.csv") : ICsvSaveTarget
{
    public List<(string Name, string Content)> Saved { get; } = [];

    public Task<string?> SaveAsync(string suggestedFileName, string content)
    {
        Saved.Add((suggestedFileName, content));
        return Task.FromResult(savedTo);
    }
}

/// <summary>
/// Every folder pick returns the same folder given at construction, which may be null.
/// </summary>
internal sealed class FakeShell(string? pickedFolder) : IWindowShell
{
    public List<string> Copied { get; } = [];
    public List<string> Opened { get; } = [];
    public Task<string?> PickFolderAsync(string title) => Task.FromResult(pickedFolder);
    public Task CopyTextAsync(string text) { Copied.Add(text); return Task.CompletedTask; }
    public void Open(string target) => Opened.Add(target);
}

/// <summary>
/// Without a failure it returns "token-" plus the provider name; with one it returns a faulted
/// task.
/// </summary>
internal sealed class FakeSignIn(Exception? failure = null) : IOAuthSignInService
{
    public Task<OAuthSignInResult> SignInAsync(OAuthProvider provider, CancellationToken cancellationToken = default) =>
        failure is null ? Task.FromResult(new OAuthSignInResult("token-" + provider, "reader@example.test")) : Task.FromException<OAuthSignInResult>(failure);
}

internal sealed class FakeApi : ISpellBookApiClient
{
    public List<(ReviewSession Session, ImportRequest Request)> Imports { get; } = [];
    public Exception? Failure { get; set; }

    public Task<ImportResult> ImportReviewedSessionAsync(ReviewSession reviewSession, ImportRequest importRequest, CancellationToken cancellationToken = default)
    {
        // The failure is checked before anything is recorded, so a failed import never appears in
        // Imports. Failure stays set for later calls.
        if (Failure is not null) return Task.FromException<ImportResult>(Failure);
        Imports.Add((reviewSession, importRequest));
        // The reported count equals the number of items in the session.
        return Task.FromResult(new ImportResult("session-1", reviewSession.Items.Count));
    }

    /// <summary>
    /// The remaining API calls throw, so any use of them fails the test.
    /// </summary>
    public Task<IReadOnlyList<WorkspaceSummary>> ListWorkspacesAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<IReadOnlyList<InventoryBinSummary>> ListInventoryBinsAsync(string workspaceId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<string> CreateSessionAsync(CreateScanSessionRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task AddItemAsync(string sessionId, ReviewScanItem item, string? workspaceId = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task SetReviewingAsync(string sessionId, string? workspaceId = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<ImportResult> ImportToPortfolioAsync(string sessionId, ImportRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();
}

/// <summary>A capture window's view model over temporary folders, the test's fakes and the main window's seam.</summary>
internal sealed class CaptureRig
{
    public string Parent { get; } = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// The main window has no save target here and gets confirmed cards only through the callback
    /// passed to CaptureServices.
    /// </summary>
    public MainWindowViewModel Main { get; } = new(saveTarget: null);
    public FakeSaveTarget SaveTarget { get; } = new();
    public FakeShell Shell { get; }
    public FakeApi Api { get; } = new();
    public InMemoryAuthTokenStore Tokens { get; } = new();
    public CaptureServices Services { get; }
    public ContinuousCaptureViewModel Capture { get; }

    public CaptureRig(Func<string, IReadOnlyList<Candidate>> recognize, bool folderChosen = true, IOAuthSignInService? signIn = null, bool onboardingDone = true)
    {
        Shell = new FakeShell(Parent);
        // When folderChosen is false the watch folder is empty. The settings file sits inside
        // Parent, so onboarding saves are readable there.
        var settings = new CaptureSettings("http://127.0.0.1:1", folderChosen ? Parent : "", OnboardingCompleted: onboardingDone);
        // The OCR factory always throws, and onboarding shows that exception's message as the OCR
        // step status.
        Services = new CaptureServices(
            new CaptureSettingsStore(Path.Combine(Parent, "settings.json")), settings, new FakeRecognizer(recognize),
            () => throw new InvalidOperationException("No OCR engine in this test."), Api, Tokens, signIn ?? new FakeSignIn(),
            new NoHardwareScannerDriver(), cards => App.ShowConfirmed(Main, cards));
        // The view model gets the rig's SaveTarget and Shell, so tests can read what it saved and
        // copied.
        Capture = new ContinuousCaptureViewModel(Services, new InlineUiDispatcher(), SaveTarget, Shell);
    }

    /// <summary>
    /// Every candidate has the same set, number, prices and rarity; only the id, score and name
    /// vary.
    /// </summary>
    public static Candidate Card(string id, double score, string name = "Lightning Bolt") =>
        new(id, name, "m10", "146", ScanFinish.Nonfoil, score, Usd: 1.95, UsdFoil: 12.5, Rarity: "common");

    /// <summary>A uniform card-shaped PNG (wide when a multi-feed is wanted).</summary>
    public string Image(string name, bool multiFeed = false)
    {
        var path = Path.Combine(Parent, name);
        // The image is 88 pixels high and either 63 wide or, for a multi-feed, 176 wide.
        using var image = new Image<Rgba32>(multiFeed ? 176 : 63, 88, new Rgba32(220, 210, 190));
        image.SaveAsPng(path);
        return path;
    }

    /// <summary>Saves a card image into the scanner inbox, as the scanner does.</summary>
    public string Drop(string name)
    {
        var path = Path.Combine(Capture.ScannerInboxFolder, name);
        // The image is written outside the inbox and then moved in, so it appears there as a whole
        // file.
        File.Move(Image(name), path);
        return path;
    }

    public static async Task Until(Func<bool> condition)
    {
        // The loop polls up to 200 times, 50 ms apart, which is about 10 seconds. The final assert
        // fails if the condition still does not hold.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }
}
