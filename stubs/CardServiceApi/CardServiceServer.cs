// Stand-in for the card-service API: a small working replacement that keeps sessions, uploads and
// inventory in memory and serves printings from printings.json. Only the routes the Core's clients call.
using System.Text.Json;
using SpellBookCapture.Core.Import;
using SpellBookCapture.Core.Recognizer;

namespace SpellBookCapture.Stubs.CardServiceApi;

public static class CardServiceServer
{
    private static readonly WorkspaceSummary[] Workspaces =
    [
        new("ws-personal", "Personal collection", "owner"),
        new("ws-shop", "Shop inventory", "editor"),
    ];

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var printings = JsonSerializer.Deserialize<List<Printing>>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "printings.json")), JsonSerializerOptions.Web)!;
        var store = new Store();

        app.MapGet("/me/workspaces", (HttpRequest request) =>
            Authorized(request) ?? Results.Ok(new { workspaces = Workspaces }));

        app.MapGet("/inventory", (HttpRequest request, string? ws, int? limit) =>
            Authorized(request) ?? Results.Ok(new { bins = store.Bins(ws ?? "", limit ?? 100) }));

        app.MapPost("/scan-sessions", (HttpRequest request, CreateScanSessionRequest body) =>
        {
            if (Authorized(request) is { } denied) return denied;
            if (body.Source != ScanSessionSources.DesktopScan) return Error(400, "bad_source", "Sessions must use desktop-scan.");
            return Results.Ok(new { data = new { sessionId = store.Create(body.WorkspaceId) } });
        });

        app.MapPatch("/scan-sessions/{id}", (HttpRequest request, string id, SessionPatch body) =>
            Authorized(request) ?? store.WithSession(id, session =>
            {
                switch (body)
                {
                    case { Action: "addItem", Item: { } item }:
                        session.Items[item.ItemId] = new SessionItem(item);
                        break;
                    case { Action: "updateStatus", Status: { } status }:
                        session.Status = status;
                        break;
                    default:
                        return Error(400, "bad_action", $"Unknown action '{body.Action}'.");
                }

                return Results.Ok(new { ok = true });
            }));

        app.MapPost("/scan-sessions/{id}/frames/presign", (HttpRequest request, string id, PresignBody body) =>
            Authorized(request) ?? store.WithSession(id, session =>
            {
                if (!session.Items.ContainsKey(body.ItemId)) return Error(404, "item_not_found", $"No item {body.ItemId} in session {id}.");
                var key = $"{id}/{body.ItemId}/{Guid.NewGuid():N}";
                store.Presigned[key] = (id, body.ItemId);
                return Results.Ok(new
                {
                    uploadUrl = $"{request.Scheme}://{request.Host}/uploads/{key}",
                    s3Key = key,
                    frameId = Guid.NewGuid().ToString("N"),
                    expiresIn = 900,
                    uploadHeaders = new Dictionary<string, string> { ["content-type"] = body.ContentType },
                });
            }));

        app.MapPut("/uploads/{**key}", async (HttpRequest request, string key) =>
        {
            if (!store.Presigned.ContainsKey(key)) return Error(403, "bad_upload", "Upload URL was not presigned.");
            using var bytes = new MemoryStream();
            await request.Body.CopyToAsync(bytes);
            store.Uploads[key] = bytes.ToArray();
            return Results.Ok();
        });

        app.MapPost("/scan-sessions/{id}/items/{itemId}/finalize", (HttpRequest request, string id, string itemId, FinalizeBody body) =>
            Authorized(request) ?? store.WithSession(id, session =>
            {
                if (!session.Items.TryGetValue(itemId, out var item)) return Error(404, "item_not_found", $"No item {itemId} in session {id}.");
                if (!store.Uploads.ContainsKey(body.S3Key) || store.Presigned.GetValueOrDefault(body.S3Key) != (id, itemId))
                    return Error(400, "frame_not_uploaded", "No upload was made for that key and item.");
                item.FrameKey = body.S3Key;
                return Results.Ok(new { frameRef = body.S3Key });
            }));

        app.MapPost("/scan-sessions/{id}/import-to-portfolio", (HttpRequest request, string id, string? workspaceId, ImportRequest body) =>
            Authorized(request) ?? store.WithSession(id, session =>
            {
                if (session.Status != "reviewing") return Error(409, "not_reviewing", $"Session {id} is {session.Status}, not reviewing.");
                store.AddToBin(workspaceId ?? session.WorkspaceId ?? "", body.Location, session.Items.Values);
                session.Status = "imported";
                return Results.Ok(new { imported = session.Items.Count });
            }));

        app.MapGet("/cards/resolve-printing", (string set, string number) =>
        {
            var printing = printings.FirstOrDefault(p => string.Equals(p.SetCode, set, StringComparison.OrdinalIgnoreCase) && SameNumber(p.CollectorNumber, number));
            return Results.Ok(new { found = printing is not null, printing });
        });

        app.MapGet("/cards/search", (string q) => Results.Ok(new { data = Search(printings, q) }));
        return app;
    }

    /// <summary>A name part, the t:token and is:artseries terms, and a trailing set code / number.</summary>
    private static List<Printing> Search(List<Printing> printings, string q)
    {
        var words = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var token = words.Contains("t:token", StringComparer.OrdinalIgnoreCase);
        var artSeries = words.Contains("is:artseries", StringComparer.OrdinalIgnoreCase);
        var query = ManualSearchQueryParser.Parse(string.Join(' ', words.Where(w => !w.Contains(':'))));
        if (query is null) return [];
        return printings.Where(p =>
                Letters(p.Name).Contains(Letters(query.Name), StringComparison.Ordinal)
                && (query.SetCode is null || string.Equals(p.SetCode, query.SetCode, StringComparison.OrdinalIgnoreCase))
                && (query.CollectorNumber is null || SameNumber(p.CollectorNumber, query.CollectorNumber))
                && (!token || p.IsToken)
                && (!artSeries || p.IsArtSeries == true))
            .ToList();
    }

    /// <summary>Case, spaces and punctuation (an OCR'd border bar, say) don't count in name matching.</summary>
    private static string Letters(string text) => new(text.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    private static bool SameNumber(string? a, string b) =>
        a is not null && AttributionParser.NormalizeCollectorNumber(a) == AttributionParser.NormalizeCollectorNumber(b);

    private static IResult? Authorized(HttpRequest request) =>
        request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ") && !string.IsNullOrWhiteSpace(header[7..])
            ? null
            : Error(401, "auth_failed", "A bearer token is required.");

    private static IResult Error(int status, string code, string message) => Results.Json(new { code, message }, statusCode: status);

    public sealed record SessionPatch(string Action, ReviewScanItem? Item, string? Status);

    public sealed record PresignBody(string ContentType, string ItemId, Dictionary<string, string>? Metadata);

    public sealed record FinalizeBody(string S3Key);

    /// <summary>A printing as SpellBookCardResolver reads it, plus the token flag search needs.</summary>
    public sealed record Printing(
        string ScryfallId, string Name, string SetCode, string? CollectorNumber, string? PriceUsd, string? PriceUsdFoil,
        string? Rarity, bool? IsArtSeries, string? ArtSeriesVariant, JsonElement? PhysicalToken, bool IsToken = false);

    private sealed class SessionItem(ReviewScanItem item)
    {
        public ReviewScanItem Item { get; } = item;
        public string? FrameKey { get; set; } = item.FrameRef;
    }

    private sealed class Session(string? workspaceId)
    {
        public string? WorkspaceId { get; } = workspaceId;
        public string Status { get; set; } = "open";
        public Dictionary<string, SessionItem> Items { get; } = [];
    }

    private sealed record BinLine(string ScryfallId, string Finish, int Count, DateTimeOffset At);

    /// <summary>All state, behind one lock per call.</summary>
    private sealed class Store
    {
        private readonly Dictionary<string, Session> _sessions = [];
        private readonly Dictionary<(string Workspace, string Bin), List<BinLine>> _bins = [];
        public System.Collections.Concurrent.ConcurrentDictionary<string, (string Session, string Item)> Presigned { get; } = [];
        public System.Collections.Concurrent.ConcurrentDictionary<string, byte[]> Uploads { get; } = [];

        public string Create(string? workspaceId)
        {
            lock (this)
            {
                var id = "ss-" + Guid.NewGuid().ToString("N")[..12];
                _sessions[id] = new Session(workspaceId);
                return id;
            }
        }

        public IResult WithSession(string id, Func<Session, IResult> action)
        {
            lock (this)
            {
                return _sessions.TryGetValue(id, out var session) ? action(session) : Error(404, "session_not_found", $"No scan session {id}.");
            }
        }

        public void AddToBin(string workspace, string bin, IEnumerable<SessionItem> items)
        {
            if (!_bins.TryGetValue((workspace, bin), out var lines)) _bins[(workspace, bin)] = lines = [];
            lines.AddRange(items.Select(i => new BinLine(i.Item.ScryfallId, i.Item.Finish, i.Item.Count, DateTimeOffset.UtcNow)));
        }

        public object[] Bins(string workspace, int limit)
        {
            lock (this)
            {
                return _bins.Where(b => b.Key.Workspace == workspace).Take(limit).Select(b => (object)new
                {
                    label = b.Key.Bin,
                    binId = b.Key.Bin,
                    distinctSkuCount = b.Value.Select(l => (l.ScryfallId, l.Finish)).Distinct().Count(),
                    totalQty = b.Value.Sum(l => l.Count),
                    lastUpdated = b.Value.Max(l => l.At).ToString("O"),
                }).ToArray();
            }
        }
    }
}
