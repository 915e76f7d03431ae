using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using SpellBookCapture.App.ViewModels;
using SpellBookCapture.App.Views;

[assembly: AvaloniaTestApplication(typeof(SpellBookCapture.App.Tests.HeadlessWindowTests))]

namespace SpellBookCapture.App.Tests;

public class HeadlessWindowTests
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    internal static T Find<T>(Window window, Func<T, bool> match) where T : Control =>
        window.GetVisualDescendants().OfType<T>().First(match);

    [AvaloniaFact]
    public void BothWindowsOpenWithTheirBindings()
    {
        var main = App.ShowWindows(Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.json"));

        var capture = Assert.IsType<ContinuousCaptureView>(Assert.Single(main.OwnedWindows));
        var viewModel = Assert.IsType<ContinuousCaptureViewModel>(capture.DataContext);
        Assert.Same(viewModel.Items, Find<ListBox>(capture, _ => true).ItemsSource);
        Assert.NotNull(main.Icon);
        Find<TextBlock>(main, t => t.Text == ((MainWindowViewModel)main.DataContext!).StatusMessage);
        capture.Close();
        main.Close();
    }
}
