/*
 * Headless Avalonia tests that open the real windows. The assembly attribute makes this class's
 * BuildAvaloniaApp build the app under test on the headless platform. One test builds both windows
 * from a settings file and walks first-run onboarding until capture starts, checking which buttons
 * are visible. The other clicks a filter chip with simulated mouse input and checks that the list
 * narrows. Find searches a window's visual tree and throws when nothing matches, so each call also
 * acts as an assertion.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SpellBookCapture.App.ViewModels;
using SpellBookCapture.App.Views;
using SpellBookCapture.Core;
using SpellBookCapture.Core.Import;

[assembly: AvaloniaTestApplication(typeof(SpellBookCapture.App.Tests.HeadlessWindowTests))]

namespace SpellBookCapture.App.Tests;

public class HeadlessWindowTests
{
    /// <summary>
    /// The headless platform runs with default options.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// First throws when no descendant matches, which fails the test.
    /// </summary>
    internal static T Find<T>(Window window, Func<T, bool> match) where T : Control =>
        window.GetVisualDescendants().OfType<T>().First(match);

    [AvaloniaFact]
    public void BothWindowsOpenAndFirstRunShowsOnboardingUntilCaptureStarts()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var settingsPath = Path.Combine(folder, "settings.json");
        // The folder is saved but onboarding is not marked complete, so the capture window opens
        // on onboarding with one of three steps already done.
        new CaptureSettingsStore(settingsPath).Save(new CaptureSettings("http://127.0.0.1:1", folder));

        var main = App.CreateWindows(settingsPath);
        main.Show();

        // The capture window is the only window owned by the main window.
        var capture = Assert.IsType<ContinuousCaptureView>(Assert.Single(main.OwnedWindows));
        var viewModel = Assert.IsType<ContinuousCaptureViewModel>(capture.DataContext);
        // The list box is bound to the ShownItems collection itself, not to a copy.
        Assert.Same(viewModel.ShownItems, Find<ListBox>(capture, _ => true).ItemsSource);
        Assert.NotNull(main.Icon);
        Find<TextBlock>(main, t => t.Text == ((MainWindowViewModel)main.DataContext!).StatusMessage);

        var startCapturing = Find<Button>(capture, b => "Start capturing".Equals(b.Content));
        Assert.True(startCapturing.IsEffectivelyVisible);
        Assert.Equal("1 of 3 ready", Find<TextBlock>(capture, t => t.Text?.EndsWith("ready") == true).Text);

        // The button's command is run directly, without simulating a click.
        startCapturing.Command!.Execute(null);

        Assert.False(startCapturing.IsEffectivelyVisible);
        Assert.True(viewModel.IsCapturing);
        // After capture starts, the capture and export buttons are visible and Scan stays hidden.
        Assert.All(new[] { "Start", "Stop", "Next bin", "Export CSV", "Export ManaBox CSV", "Import" }, caption => Assert.True(Find<Button>(capture, b => caption.Equals(b.Content)).IsEffectivelyVisible));
        Assert.False(Find<Button>(capture, b => "Scan".Equals(b.Content)).IsEffectivelyVisible);
        capture.Close();
        main.Close();
    }

    [AvaloniaFact]
    public async Task PressingAFilterChipNarrowsTheRowList()
    {
        // Each card's finish comes from its file name, so exactly one row is foil.
        var rig = new CaptureRig(path => [CaptureRig.Card("bolt", 1.0) with { Finish = path.Contains("foil") ? ScanFinish.Foil : ScanFinish.Nonfoil }]);
        var capture = new ContinuousCaptureView(rig.Services);
        capture.Show();
        var viewModel = (ContinuousCaptureViewModel)capture.DataContext!;
        await viewModel.IngestAsync(rig.Image("foil.png"));
        await viewModel.IngestAsync(rig.Image("plain.png"));
        // RunJobs flushes pending UI work so the list box items exist before they are counted.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(2, capture.GetVisualDescendants().OfType<ListBoxItem>().Count());

        var foil = Find<Button>(capture, b => "Foil 1".Equals(b.Content));
        // The chip's centre is converted to window coordinates for the mouse events.
        var point = foil.TranslatePoint(new Point(foil.Bounds.Width / 2, foil.Bounds.Height / 2), capture)!.Value;
        capture.MouseDown(point, MouseButton.Left);
        capture.MouseUp(point, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();

        Assert.Equal("foil.png", ((ContinuousScanRowViewModel)Assert.Single(capture.GetVisualDescendants().OfType<ListBoxItem>()).DataContext!).ScanFile);
        // The chip's label now carries the active mark, and Find throws if it does not.
        Find<Button>(capture, b => "Foil 1 *".Equals(b.Content));
        capture.Close();
    }
}
