namespace SpellBookCapture.App.Services;

/// <summary>Runs view-model work on the UI thread.</summary>
public interface IUiDispatcher
{
    Task InvokeAsync(Action action);
}

/// <summary>The save dialog: returns where the CSV was written, or null when the dialog was cancelled.</summary>
public interface ICsvSaveTarget
{
    Task<string?> SaveAsync(string suggestedFileName, string content);
}

/// <summary>The window-only functions the capture window's view model needs.</summary>
public interface IWindowShell
{
    /// <summary>The chosen folder's path, or null when the picker was cancelled.</summary>
    Task<string?> PickFolderAsync(string title);

    Task CopyTextAsync(string text);

    /// <summary>Opens a web page or a folder with the desktop's default program.</summary>
    void Open(string target);
}

public interface IAppUpdateService
{
    string FeedUrl { get; }

    string CurrentVersion { get; }

    bool IsInstalled { get; }

    bool HasPendingRestart { get; }

    Task<AppUpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default);
}

public sealed record AppUpdateCheckResult(bool UpdateAvailable, string Message);
