/*
 * Wraps a Velopack UpdateManager bound to one feed URL and turns its state into an
 * AppUpdateCheckResult carrying a user-facing message. CheckForUpdatesAsync tests conditions in
 * order: a build that is not installed returns false without contacting the feed, a pending
 * restart update returns true before any network check, and only then is the feed queried. Feed
 * errors come back as false results instead of thrown exceptions, while the general handler leaves
 * cancellation uncaught.
 */
using System.Net;
using System.Net.Http;
using Velopack;

namespace SpellBookCapture.App.Services;

public sealed class VelopackAppUpdateService : IAppUpdateService
{
    public const string DefaultFeedUrl = "https://release-feed.example/windows";

    private readonly UpdateManager _manager;

    public VelopackAppUpdateService(string feedUrl = DefaultFeedUrl)
    {
        FeedUrl = feedUrl;
        _manager = new UpdateManager(feedUrl);
    }

    public string FeedUrl { get; }

    /// <summary>
    /// Falls back to the text "dev build" when the manager reports no current version.
    /// </summary>
    public string CurrentVersion => _manager.CurrentVersion?.ToString() ?? "dev build";

    public bool IsInstalled => _manager.IsInstalled;

    /// <summary>
    /// A downloaded update waiting for restart takes priority over a new feed check.
    /// </summary>
    public bool HasPendingRestart => _manager.UpdatePendingRestart is not null;

    public async Task<AppUpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        if (!IsInstalled)
        {
            return new AppUpdateCheckResult(
                false,
                "Update checks require the installed app. This dev/publish build cannot self-update.");
        }

        if (HasPendingRestart)
        {
            // The null-forgiving operator relies on HasPendingRestart having just found this value
            // non-null.
            return new AppUpdateCheckResult(true, $"Update ready to apply on restart: {_manager.UpdatePendingRestart!.Version}.");
        }

        try
        {
            // WaitAsync cancels only the wait; the underlying check keeps running after
            // cancellation.
            var update = await _manager.CheckForUpdatesAsync().WaitAsync(cancellationToken);
            if (update is null)
            {
                return new AppUpdateCheckResult(false, "No updates found. Current version: " + CurrentVersion + ".");
            }

            // True here means only that a newer release exists; nothing is downloaded or applied
            // by this method.
            return new AppUpdateCheckResult(
                true,
                $"Update available: {update.TargetFullRelease.Version}. Download/apply is the next release step.");
        }
        catch (Exception ex) when (IsForbiddenFeedResponse(ex))
        {
            // A 403 from the feed is reported as no feed being available, not as a failed check.
            return new AppUpdateCheckResult(
                false,
                "No public update feed is available for this local build. You can keep using the installed app.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The filter lets OperationCanceledException propagate to the caller; any other
            // exception becomes a false result carrying its message.
            return new AppUpdateCheckResult(false, "Update check failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Matches the typed 403 status, and also falls back to the message text for exceptions that
    /// carry no status code.
    /// </summary>
    private static bool IsForbiddenFeedResponse(Exception ex)
        => ex is HttpRequestException { StatusCode: HttpStatusCode.Forbidden }
            || ex.Message.Contains("403", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("Forbidden", StringComparison.OrdinalIgnoreCase);
}
