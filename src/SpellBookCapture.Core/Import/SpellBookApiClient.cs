/*
 * Wraps the SpellBook HTTP API for scan import: every JSON call goes through SendAsync, which
 * reads the access token, serializes the body and turns any non-2xx status into a
 * SpellBookApiException. ImportReviewedSessionAsync drives the full import in a fixed order:
 * prepare evidence, create a session, add every item, attach evidence per item, mark the session
 * reviewing, then import it to the portfolio. Evidence goes out in three steps: presign, upload to
 * the returned URL, then finalize with the returned key. The only shared state is the transport,
 * the token store and a static serializer configuration.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace SpellBookCapture.Core.Import;

public sealed class SpellBookApiClient : ISpellBookApiClient
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; WhenWritingNull drops null
    /// properties from request bodies, so a null Metadata or a null FrameRef is left out of the
    /// JSON entirely.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };
    private readonly ISpellBookTransport transport;
    private readonly IAuthTokenStore tokenStore;

    public SpellBookApiClient(ISpellBookTransport transport, IAuthTokenStore tokenStore)
    {
        this.transport = transport;
        this.tokenStore = tokenStore;
    }

    public async Task<IReadOnlyList<WorkspaceSummary>> ListWorkspacesAsync(CancellationToken cancellationToken = default)
    {
        // A missing or null "workspaces" property yields an empty list rather than null.
        var response = await SendAsync("GET", "/me/workspaces", body: null, cancellationToken);
        var envelope = JsonSerializer.Deserialize<WorkspacesResponse>(response.Body, JsonOptions);
        return envelope?.Workspaces ?? [];
    }

    public async Task<IReadOnlyList<InventoryBinSummary>> ListInventoryBinsAsync(
        string workspaceId,
        CancellationToken cancellationToken = default)
    {
        // A blank workspaceId leaves out the ws parameter, so the request is
        // "/inventory?fresh=1&limit=100" with no workspace filter.
        var response = await SendAsync(
            "GET",
            string.IsNullOrWhiteSpace(workspaceId)
                ? "/inventory?fresh=1&limit=100"
                : $"/inventory?ws={Uri.EscapeDataString(workspaceId)}&fresh=1&limit=100",
            body: null,
            cancellationToken);
        var envelope = JsonSerializer.Deserialize<InventoryBinsResponse>(response.Body, JsonOptions);
        // Blank labels are filtered after ToSummary, so a bin with a null Label but a BinId is
        // kept under its BinId; a bin with neither becomes "" and is dropped.
        return envelope?.Bins?
            .Select(bin => bin.ToSummary())
            .Where(bin => !string.IsNullOrWhiteSpace(bin.Label))
            .ToArray()
            ?? [];
    }

    public async Task<string> CreateSessionAsync(CreateScanSessionRequest request, CancellationToken cancellationToken = default)
    {
        var response = await SendAsync("POST", "/scan-sessions", request, cancellationToken);
        var envelope = JsonSerializer.Deserialize<CreateSessionResponse>(response.Body, JsonOptions);
        // Both a missing data object and a null sessionId end up here, so callers always get a
        // non-null id or an exception.
        return envelope?.Data?.SessionId
            ?? throw new SpellBookApiException("bad_response", "Create session response did not include a session id.");
    }

    public async Task AddItemAsync(string sessionId, ReviewScanItem item, string? workspaceId = null, CancellationToken cancellationToken = default)
    {
        await SendAsync(
            "PATCH",
            SessionPath(sessionId, workspaceId),
            new AddItemRequest("addItem", item),
            cancellationToken);
    }

    public async Task SetReviewingAsync(string sessionId, string? workspaceId = null, CancellationToken cancellationToken = default)
    {
        await SendAsync(
            "PATCH",
            SessionPath(sessionId, workspaceId),
            new UpdateStatusRequest("updateStatus", "reviewing"),
            cancellationToken);
    }

    public async Task<ImportResult> ImportToPortfolioAsync(string sessionId, ImportRequest request, CancellationToken cancellationToken = default)
    {
        var response = await SendAsync(
            "POST",
            SessionPath(sessionId, request.WorkspaceId, "/import-to-portfolio"),
            request,
            cancellationToken);
        var envelope = JsonSerializer.Deserialize<ImportResponse>(response.Body, JsonOptions);
        // The count is read from the top-level "imported" first, then from "data.imported", then
        // 0. For example, {"data":{"imported":4}} gives 4.
        return new ImportResult(
            SessionId: sessionId,
            ImportedCount: envelope?.Imported ?? envelope?.Data?.Imported ?? 0);
    }

    public async Task<ImportResult> ImportReviewedSessionAsync(
        ReviewSession reviewSession,
        ImportRequest importRequest,
        CancellationToken cancellationToken = default)
    {
        var items = reviewSession.BuildImportItems();
        // Evidence is built before any API call, so a failure to read one file stops the import
        // before a session exists on the server, as the error message says.
        var uploads = await ScanEvidenceUploadBuilder.BuildAsync(reviewSession.Items, cancellationToken);
        if (uploads.FailedPaths.Count > 0)
        {
            var failedCount = uploads.FailedPaths.Count;
            throw new SpellBookApiException(
                "scan_evidence_prepare_failed",
                $"Could not prepare scan evidence for {failedCount} imported scan group{(failedCount == 1 ? "" : "s")}. Nothing was imported. First failed file: {uploads.FailedPaths[0]}");
        }

        var sessionId = await CreateSessionAsync(
            CreateScanSessionRequest.ForDesktopScan(
                importRequest.WorkspaceId,
                defaultCondition: importRequest.DefaultCondition,
                defaultAcquisitionCost: importRequest.DefaultAcquisitionCost),
            cancellationToken);
        // ToDictionary throws if two uploads share an ItemId; ordinal comparison means ids
        // differing only in case are distinct keys.
        var evidenceByItemId = uploads.Uploads.ToDictionary(upload => upload.ItemId, StringComparer.Ordinal);

        // Items whose evidence is uploaded below are added without a frame reference.
        foreach (var item in items)
        {
            // The record copy clears FrameRef only for items with a pending upload; other items
            // keep their original FrameRef.
            var itemForUpload = evidenceByItemId.ContainsKey(item.ItemId)
                ? item with { FrameRef = null }
                : item;
            await AddItemAsync(sessionId, itemForUpload, importRequest.WorkspaceId, cancellationToken);
        }

        // This second pass runs only after every item has been added, so each item already exists
        // in the session when its frame is finalized under /items/{itemId}/finalize.
        foreach (var item in items)
        {
            if (evidenceByItemId.TryGetValue(item.ItemId, out var upload))
            {
                await AttachScanEvidenceAsync(sessionId, upload, importRequest.WorkspaceId, cancellationToken);
            }
        }

        // Reviewing is set after all evidence is attached and before the import; a failure at any
        // step throws and leaves the session in whatever state it reached.
        await SetReviewingAsync(sessionId, importRequest.WorkspaceId, cancellationToken);
        return await ImportToPortfolioAsync(sessionId, importRequest, cancellationToken);
    }

    private async Task AttachScanEvidenceAsync(
        string sessionId,
        ScanEvidenceUpload upload,
        string? workspaceId,
        CancellationToken cancellationToken)
    {
        // Presign returns an UploadUrl, an S3Key and optional upload headers; only the URL, the
        // headers and the key are used afterwards.
        var presign = await PresignFrameAsync(
            sessionId,
            upload.ItemId,
            upload.ContentType,
            upload.Metadata,
            workspaceId,
            cancellationToken);

        // A relative or malformed URL is rejected here, before any bytes are sent.
        if (!Uri.TryCreate(presign.UploadUrl, UriKind.Absolute, out var uploadUri))
        {
            throw new SpellBookApiException("bad_response", "Presign response did not include a valid upload URL.");
        }

        // Fall back to the signed content-type when the presign response
        // carries no upload headers.
        var uploadHeaders = presign.UploadHeaders
            ?? new Dictionary<string, string>
            {
                ["content-type"] = upload.ContentType,
            };

        // The upload goes through transport.UploadAsync with no access token in the request,
        // unlike SendAsync, so the URL and the headers alone must authorize it.
        var uploadResponse = await transport.UploadAsync(
            new SpellBookUploadRequest(uploadUri, upload.ImageData, uploadHeaders),
            cancellationToken);
        // The upload status is checked directly because it does not pass through SendAsync's
        // status check.
        if (uploadResponse.StatusCode < 200 || uploadResponse.StatusCode >= 300)
        {
            throw SpellBookApiException.FromResponse(uploadResponse);
        }

        // Finalize runs only after a 2xx upload, passing back the same S3Key the presign returned.
        await FinalizeFrameAsync(sessionId, upload.ItemId, presign.S3Key, workspaceId, cancellationToken);
    }

    private async Task<PresignFrameResponse> PresignFrameAsync(
        string sessionId,
        string itemId,
        string contentType,
        IReadOnlyDictionary<string, string> metadata,
        string? workspaceId,
        CancellationToken cancellationToken)
    {
        // The request carries the item id and content type; empty metadata becomes null so the
        // serializer leaves the property out instead of sending an empty object.
        var response = await SendAsync(
            "POST",
            SessionPath(sessionId, workspaceId, "/frames/presign"),
            new PresignFrameRequest(
                ContentType: contentType,
                ItemId: itemId,
                Metadata: metadata.Count > 0 ? metadata : null),
            cancellationToken);
        var envelope = JsonSerializer.Deserialize<PresignFrameResponse>(response.Body, JsonOptions);
        // Only a literal JSON null (or an equivalent empty result) reaches this check; missing
        // fields inside an object still deserialize, and a missing UploadUrl is caught later by
        // the URL check.
        if (envelope is null)
        {
            throw new SpellBookApiException("bad_response", "Presign response was empty.");
        }

        return envelope;
    }

    private async Task FinalizeFrameAsync(
        string sessionId,
        string itemId,
        string s3Key,
        string? workspaceId,
        CancellationToken cancellationToken)
    {
        await SendAsync(
            "POST",
            ItemFinalizePath(sessionId, itemId, workspaceId),
            new FinalizeFrameRequest(s3Key),
            cancellationToken);
    }

    private async Task<SpellBookTransportResponse> SendAsync(
        string method,
        string path,
        object? body,
        CancellationToken cancellationToken)
    {
        // The token is read on every request, so a sign-in or sign-out takes effect on the next
        // call; a blank token fails before any network traffic.
        var token = await tokenStore.ReadAccessTokenAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new SpellBookApiException("auth_required", "Sign in before importing scans.");
        }

        // A null body gives null content, which the GET calls rely on.
        var content = body is null ? null : JsonSerializer.Serialize(body, JsonOptions);
        var response = await transport.SendAsync(new SpellBookTransportRequest(method, path, token, content), cancellationToken);

        // Only 200 to 299 counts as success; any other status, including redirects, becomes an
        // exception built from the response.
        if (response.StatusCode is >= 200 and < 300)
        {
            return response;
        }

        // FromResponse receives the full response, so whatever it reads from the status and body
        // determines the error code the caller sees.
        throw SpellBookApiException.FromResponse(response);
    }

    private static string SessionPath(string sessionId, string? workspaceId, string suffix = "")
    {
        // Escape because the values are embedded into the URL path and query.
        var basePath = $"/scan-sessions/{Uri.EscapeDataString(sessionId)}{suffix}";
        // The suffix is appended unescaped. Example: sessionId "a b", suffix "/frames/presign",
        // workspaceId "w1" gives "/scan-sessions/a%20b/frames/presign?workspaceId=w1"; a blank
        // workspaceId drops the query.
        return string.IsNullOrWhiteSpace(workspaceId)
            ? basePath
            : $"{basePath}?workspaceId={Uri.EscapeDataString(workspaceId)}";
    }

    private static string ItemFinalizePath(string sessionId, string itemId, string? workspaceId)
    {
        // Escape both identifiers because they are embedded into the URL path.
        var basePath = $"/scan-sessions/{Uri.EscapeDataString(sessionId)}/items/{Uri.EscapeDataString(itemId)}/finalize";
        // Example: session "s1", item "i/2", workspace null gives
        // "/scan-sessions/s1/items/i%2F2/finalize".
        return string.IsNullOrWhiteSpace(workspaceId)
            ? basePath
            : $"{basePath}?workspaceId={Uri.EscapeDataString(workspaceId)}";
    }

    /// <summary>
    /// Serialized as {"action":"addItem","item":{...}}; the Action string selects the PATCH
    /// operation on the session.
    /// </summary>
    private sealed record AddItemRequest(string Action, ReviewScanItem Item);

    private sealed record UpdateStatusRequest(string Action, string Status);

    private sealed record PresignFrameRequest(string ContentType, string ItemId, IReadOnlyDictionary<string, string>? Metadata);

    private sealed record FinalizeFrameRequest(string S3Key);

    /// <summary>
    /// Deserialized case-insensitively from the presign body; UploadHeaders stays null when the
    /// body has none, which triggers the content-type fallback.
    /// </summary>
    private sealed record PresignFrameResponse(
        string UploadUrl,
        string S3Key,
        string FrameId,
        int ExpiresIn,
        IReadOnlyDictionary<string, string>? UploadHeaders);

    private sealed record CreateSessionResponse(CreateSessionData? Data);

    private sealed record CreateSessionData(string? SessionId);

    /// <summary>
    /// Both shapes are declared because the import count may come either at the top level or nested
    /// under data.
    /// </summary>
    private sealed record ImportResponse(int? Imported, ImportResponseData? Data);

    private sealed record ImportResponseData(int? Imported);

    private sealed record WorkspacesResponse(IReadOnlyList<WorkspaceSummary>? Workspaces);

    private sealed record InventoryBinsResponse(IReadOnlyList<InventoryBinWire>? Bins);

    /// <summary>
    /// Every field is nullable so that bins missing a property still deserialize; ToSummary
    /// supplies the defaults.
    /// </summary>
    private sealed record InventoryBinWire(
        string? Label,
        string? BinId,
        int? DistinctSkuCount,
        int? DistinctCardCount,
        int? TotalQty,
        int? ItemCount,
        string? LastUpdated)
    {
        public InventoryBinSummary ToSummary()
        {
            // Each value falls back in order, then to a default. Example: Label null, BinId "B7",
            // DistinctSkuCount null, DistinctCardCount 3, TotalQty null, ItemCount 5, LastUpdated
            // null gives ("B7", 3, 5, "").
            var label = Label ?? BinId ?? "";
            var skuCount = DistinctSkuCount ?? DistinctCardCount ?? 0;
            var total = TotalQty ?? ItemCount ?? 0;
            return new InventoryBinSummary(label, skuCount, total, LastUpdated ?? "");
        }
    }
}
