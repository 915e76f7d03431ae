using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using SpellBookCapture.App.Services;
using SpellBookCapture.App.ViewModels;
using SpellBookCapture.App.Views;

namespace SpellBookCapture.App;

/// <summary>
/// The composition root: the main window is the application model, and the continuous capture window
/// opens owned by it, handing every confirmed card to the main window's rows.
/// </summary>
public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = ShowWindows(settingsPath: null);
        }

        base.OnFrameworkInitializationCompleted();
    }

    internal static MainWindow ShowWindows(string? settingsPath)
    {
        var main = new MainWindow();
        var services = CaptureServices.Create(((MainWindowViewModel)main.DataContext!).AddConfirmedCard, settingsPath);
        main.Opened += (_, _) => new ContinuousCaptureView(services).Show(main);
        main.Show();
        return main;
    }
}
