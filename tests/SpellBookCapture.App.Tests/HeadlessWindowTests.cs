using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using SpellBookCapture.App.ViewModels;
using SpellBookCapture.App.Views;
using SpellBookCapture.Core.Import;

[assembly: AvaloniaTestApplication(typeof(SpellBookCapture.App.Tests.HeadlessWindowTests))]

namespace SpellBookCapture.App.Tests;

public class HeadlessWindowTests
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    internal static T Find<T>(Window window, Func<T, bool> match) where T : Control =>
        window.GetVisualDescendants().OfType<T>().First(match);

    [AvaloniaFact]
    public void BothWindowsOpenAndFirstRunShowsOnboardingUntilCaptureStarts()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var settingsPath = Path.Combine(folder, "settings.json");
        new CaptureSettingsStore(settingsPath).Save(new CaptureSettings("http://127.0.0.1:1", folder));

        var main = App.CreateWindows(settingsPath);
        main.Show();

        var capture = Assert.IsType<ContinuousCaptureView>(Assert.Single(main.OwnedWindows));
        var viewModel = Assert.IsType<ContinuousCaptureViewModel>(capture.DataContext);
        Assert.Same(viewModel.Items, Find<ListBox>(capture, _ => true).ItemsSource);
        Assert.NotNull(main.Icon);
        Find<TextBlock>(main, t => t.Text == ((MainWindowViewModel)main.DataContext!).StatusMessage);

        var startCapturing = Find<Button>(capture, b => "Start capturing".Equals(b.Content));
        Assert.True(startCapturing.IsEffectivelyVisible);
        Assert.Equal("1 of 3 ready", Find<TextBlock>(capture, t => t.Text?.EndsWith("ready") == true).Text);

        startCapturing.Command!.Execute(null);

        Assert.False(startCapturing.IsEffectivelyVisible);
        Assert.True(viewModel.IsCapturing);
        Assert.All(new[] { "Start", "Stop", "Next bin", "Export CSV", "Export ManaBox CSV", "Import" }, caption => Assert.True(Find<Button>(capture, b => caption.Equals(b.Content)).IsEffectivelyVisible));
        Assert.False(Find<Button>(capture, b => "Scan".Equals(b.Content)).IsEffectivelyVisible);
        capture.Close();
        main.Close();
    }
}
