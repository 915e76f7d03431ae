using Avalonia;
using Velopack;

namespace SpellBookCapture.App;

internal static class Program
{
    /// <summary>
    /// Velopack runs first: its install and update hooks may end the process before any window opens.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build().Run();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
