/*
 * Serves the API client calls entirely in memory, with no network access. Lists come back empty, a
 * session gets a fixed id, and imports report zero items. Adding items and marking a session as
 * reviewing do nothing.
 */
namespace SpellBookCapture.Core.Import;

internal sealed class NoHardwareSpellBookApiClient : ISpellBookApiClient
{
    public Task<IReadOnlyList<WorkspaceSummary>> ListWorkspacesAsync(CancellationToken cancellationToken = default) => Task.FromResult<IReadOnlyList<WorkspaceSummary>>(Array.Empty<WorkspaceSummary>());
    public Task<IReadOnlyList<InventoryBinSummary>> ListInventoryBinsAsync(string workspaceId, CancellationToken cancellationToken = default) => Task.FromResult<IReadOnlyList<InventoryBinSummary>>(Array.Empty<InventoryBinSummary>());
    public Task<string> CreateSessionAsync(CreateScanSessionRequest request, CancellationToken cancellationToken = default)
    {
        // Any source other than desktop-scan is rejected with ArgumentException, so callers still
        // hit the same source rule that session creation enforces here.
        if (request.Source != ScanSessionSources.DesktopScan)
        {
            throw new ArgumentException("Windows Capture sessions must use desktop-scan.", nameof(request));
        }

        return Task.FromResult("local-no-hardware-session");
    }
    public Task AddItemAsync(string sessionId, ReviewScanItem item, string? workspaceId = null, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task SetReviewingAsync(string sessionId, string? workspaceId = null, CancellationToken cancellationToken = default) => Task.CompletedTask;
    /// <summary>
    /// This overload echoes the caller's session id, while the reviewed-session overload below
    /// always reports the fixed local id.
    /// </summary>
    public Task<ImportResult> ImportToPortfolioAsync(string sessionId, ImportRequest request, CancellationToken cancellationToken = default) => Task.FromResult(new ImportResult(sessionId, 0));
    public Task<ImportResult> ImportReviewedSessionAsync(ReviewSession reviewSession, ImportRequest importRequest, CancellationToken cancellationToken = default)
    {
        // The import items are built and then discarded, so any exception BuildImportItems throws
        // for this review session still reaches the caller.
        _ = reviewSession.BuildImportItems();
        return Task.FromResult(new ImportResult("local-no-hardware-session", 0));
    }
}
