using System.Text.Json.Serialization;

namespace SpellBookCapture.Core.Import;

/// <summary>
/// POST /api/import — sent by the desktop scanner (and the CLI).
/// <para>The <see cref="WorkspaceId"/> is supplied via the path and never serialized into the
/// body.</para>
/// </summary>
public sealed record ImportRequest(
    string Location,
    string? DefaultCondition,
    decimal? DefaultAcquisitionCost,
    [property: JsonIgnore] string? WorkspaceId = null);

/// <summary>POST /api/scan-sessions — sent by the desktop app after scanning. Server mints SessionId.</summary>
public sealed record CreateScanSessionRequest(
    string Source,
    string WorkspaceId,
    string? Name,
    string? DefaultCondition,
    decimal? DefaultAcquisitionCost)
{
    /// <summary>Defaults <see cref="Source"/> to <c>"desktop-scan"</c> for the desktop capture client.</summary>
    public static CreateScanSessionRequest ForDesktopScan(
        string workspaceId,
        string? name = null,
        string? defaultCondition = null,
        decimal? defaultAcquisitionCost = null)
        => new(ScanSessionSources.DesktopScan, workspaceId, name, defaultCondition, defaultAcquisitionCost);
}

/// <summary>200 envelope.</summary>
public sealed record ImportResult(string SessionId, int ImportedCount);

/// <summary>Row for ReviewScanItem[].</summary>
public sealed record ReviewScanItem(
    string ItemId,
    string ScryfallId,
    string Name,
    string SetCode,
    string CollectorNumber,
    string Finish,
    int Count,
    double Confidence,
    string AddedBy,
    string? FrameRef = null);

// ===========================================================================
//  Workspaces
//
//  GET /v1/workspaces?domain=magic returns the workspaces the authenticated user
//  can see. The desktop scanner's "pick a branch" picker is populated from it.
// ===========================================================================

/// <summary>One row in GET /v1/workspaces. <see cref="DisplayName"/> fills in a friendly
/// fallback when the server returns no name.</summary>
public sealed record WorkspaceSummary(string WsId, string Name, string Role)
{
    /// <summary>Friendly label for the UI: prefers <see cref="Name"/> when set,
    /// else falls back to the ws_id so the picker is never blank.</summary>
    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? WsId : Name;
}

// ===========================================================================
//  Per-bin inventory summary (desktop bin chip).
// ===========================================================================

/// <summary>One row in the bin-detail response: label, distinct SKU count, total
/// quantity and last update timestamp.</summary>
public sealed record InventoryBinSummary(
    string Label,
    int DistinctSkuCount,
    int TotalQty,
    string? LastUpdated = "");
