/*
 * Declares the button contracts: a disposable receiver that is started and stopped asynchronously
 * and raises ButtonEventReceived, a client that sends a message to a named pipe within a connect
 * timeout, and a launcher that starts an app by path.
 */
namespace SpellBookCapture.Core.Buttons;

public interface IButtonEventReceiver : IAsyncDisposable
{
    event EventHandler<ButtonEvent> ButtonEventReceived;

    ValueTask StartAsync(CancellationToken cancellationToken = default);

    ValueTask StopAsync(CancellationToken cancellationToken = default);
}

public interface IButtonEventClient
{
    Task<ButtonEventDeliveryResult> SendAsync(
        ButtonEventMessage message,
        string pipeName,
        TimeSpan connectTimeout,
        CancellationToken cancellationToken = default);
}

public enum ButtonEventDeliveryResult
{
    Delivered,
    NotDelivered
}

public interface IButtonStubAppLauncher
{
    Task<bool> LaunchAsync(
        string appPath,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Members take values 0 through 5 in declared order, ending at Complete.
/// </summary>
public enum ScannerSetupStep
{
    ChooseScannerSoftware,
    ChooseOutputFolder,
    TestFolder,
    TestButton,
    ConfirmScanFileArrived,
    Complete
}
