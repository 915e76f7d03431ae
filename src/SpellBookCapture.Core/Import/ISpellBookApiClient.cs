/*
 * Declares the remote service client. It lists workspaces and their inventory bins and creates a
 * scan session. It also adds items, marks a session as reviewing and imports it to a portfolio.
 * CreateSessionAsync returns a string id, which the session calls take as sessionId.
 * ScanSessionSources holds the source tag constant.
 */
namespace SpellBookCapture.Core.Import;

public interface ISpellBookApiClient
{
    Task<IReadOnlyList<WorkspaceSummary>> ListWorkspacesAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InventoryBinSummary>> ListInventoryBinsAsync(
        string workspaceId,
        CancellationToken cancellationToken = default);

    Task<string> CreateSessionAsync(
        CreateScanSessionRequest request,
        CancellationToken cancellationToken = default);

    Task AddItemAsync(
        string sessionId,
        ReviewScanItem item,
        string? workspaceId = null,
        CancellationToken cancellationToken = default);

    Task SetReviewingAsync(
        string sessionId,
        string? workspaceId = null,
        CancellationToken cancellationToken = default);

    Task<ImportResult> ImportToPortfolioAsync(
        string sessionId,
        ImportRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the whole ReviewSession instead of a session id.
    /// </summary>
    Task<ImportResult> ImportReviewedSessionAsync(
        ReviewSession reviewSession,
        ImportRequest importRequest,
        CancellationToken cancellationToken = default);
}

public static class ScanSessionSources
{
    public const string DesktopScan = "desktop-scan";
}
