using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using SpellBookCapture.App.Services;
using SpellBookCapture.App.ViewModels;
using SpellBookCapture.App.Views;
using SpellBookCapture.Core;

namespace SpellBookCapture.App;

/// <summary>
/// The composition root: the main window is the application model, and the continuous capture window
/// opens owned by it, handing the cards confirmed now to the main window's rows.
/// </summary>
public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = CreateWindows(settingsPath: null);
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Builds the main window; the desktop lifetime shows it, and it opens the capture window.</summary>
    internal static MainWindow CreateWindows(string? settingsPath)
    {
        var main = new MainWindow();
        var mainModel = (MainWindowViewModel)main.DataContext!;
        var services = CaptureServices.Create(cards => ShowConfirmed(mainModel, cards), settingsPath);
        main.Opened += (_, _) => new ContinuousCaptureView(services).Show(main);
        return main;
    }

    /// <summary>The main window lists exactly the cards confirmed now, each once, in scan order.</summary>
    internal static void ShowConfirmed(MainWindowViewModel main, IReadOnlyList<RawScanCard> cards)
    {
        main.Rows.Clear();
        foreach (var card in cards)
        {
            main.AddConfirmedCard(card);
        }
    }
}
