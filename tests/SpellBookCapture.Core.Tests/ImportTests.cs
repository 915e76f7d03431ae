/*
 * Tests the path from reviewed scans to the card service, and to the local CSV exports.
 * FakeTransport records each request instead of sending it and answers from a caller-supplied
 * function. That lets the tests assert the exact call sequence, paths, bearer tokens and JSON
 * bodies that SpellBookApiClient produces. Other tests cover error mapping into
 * SpellBookApiException, parsing of workspace and bin listings, the ReviewSession rules that gate
 * import, both CSV exporters, and how ScanEvidenceUploadBuilder turns scan files into JPEG
 * uploads.
 */
using System.Text.Json;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SpellBookCapture.Core;
using SpellBookCapture.Core.Import;

namespace SpellBookCapture.Core.Tests;

public class ImportTests
{
    /// <summary>
    /// An importable item with a chosen printing, count 1 and confidence 1.0; sourcePath serves as
    /// both the source and the evidence path.
    /// </summary>
    internal static ReviewSessionItem Item(string id, string sourcePath) =>
        new(id, sourcePath, "scan.png", "sf-" + id, "Lightning Bolt", "m11", "146", "nonfoil", 1, 1.0, ScanSessionSources.DesktopScan, sourcePath, false);

    /// <summary>
    /// Writes a real 8x10 PNG into a fresh temp directory so that evidence building has a decodable
    /// image.
    /// </summary>
    internal static string SmallPng()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "scan.png");
        using var image = new Image<Rgba32>(8, 10, new Rgba32(200, 10, 10));
        image.SaveAsPng(path);
        return path;
    }

    /// <summary>
    /// Requests records only SendAsync calls, so uploads appear in Calls but not in Requests.
    /// </summary>
    private sealed class FakeTransport(Func<SpellBookTransportRequest, SpellBookTransportResponse> answer) : ISpellBookTransport
    {
        public List<string> Calls { get; } = [];
        public List<SpellBookTransportRequest> Requests { get; } = [];

        public Task<SpellBookTransportResponse> SendAsync(SpellBookTransportRequest request, CancellationToken cancellationToken = default)
        {
            Calls.Add($"{request.Method} {request.Path}");
            Requests.Add(request);
            return Task.FromResult(answer(request));
        }

        public Task<SpellBookTransportResponse> UploadAsync(SpellBookUploadRequest request, CancellationToken cancellationToken = default)
        {
            // Uploads always answer 200 and log the URL, the content type, and whether the body is
            // non-empty.
            Calls.Add($"PUT {request.Url} {request.Headers["content-type"]} {request.Body.Length > 0}");
            return Task.FromResult(new SpellBookTransportResponse(200, ""));
        }
    }

    private static async Task<InMemoryAuthTokenStore> SignedIn()
    {
        var store = new InMemoryAuthTokenStore();
        await store.WriteAccessTokenAsync("token-1");
        return store;
    }

    [Fact]
    public async Task ImportWithEvidenceRunsInOrder()
    {
        // Routes by path: session creation returns id s1, presign returns an upload target, the
        // import returns imported 1, and anything else gets an empty JSON object.
        var transport = new FakeTransport(request => new SpellBookTransportResponse(200, request.Path switch
        {
            "/scan-sessions" => """{"data":{"sessionId":"s1"}}""",
            var p when p.Contains("/presign") => """{"uploadUrl":"https://upload.example/k1","s3Key":"k1","frameId":"f1","expiresIn":60}""",
            var p when p.Contains("/import-to-portfolio") => """{"imported":1}""",
            _ => "{}",
        }));
        var client = new SpellBookApiClient(transport, await SignedIn());

        var result = await client.ImportReviewedSessionAsync(
            new ReviewSession([Item("i1", SmallPng())]),
            new ImportRequest("E0001", "NM", 0.5m, WorkspaceId: "ws-1"));

        Assert.Equal(new ImportResult("s1", 1), result);
        // The sequence is: create the session, PATCH it, presign, PUT the JPEG, finalize the item,
        // PATCH again, then import. Every call after creation carries the workspace as a query
        // parameter.
        Assert.Equal(
        [
            "POST /scan-sessions",
            "PATCH /scan-sessions/s1?workspaceId=ws-1",
            "POST /scan-sessions/s1/frames/presign?workspaceId=ws-1",
            "PUT https://upload.example/k1 image/jpeg True",
            "POST /scan-sessions/s1/items/i1/finalize?workspaceId=ws-1",
            "PATCH /scan-sessions/s1?workspaceId=ws-1",
            "POST /scan-sessions/s1/import-to-portfolio?workspaceId=ws-1",
        ], transport.Calls);
        // Every API request carries the stored token.
        Assert.All(transport.Requests, r => Assert.Equal("token-1", r.BearerToken));
        // Requests[1] is the first PATCH, which carries no frameRef. The create body carries the
        // default condition, and the import body names the bin as location without repeating the
        // workspace.
        Assert.DoesNotContain("frameRef", transport.Requests[1].BodyJson);
        Assert.Contains("\"defaultCondition\":\"NM\"", transport.Requests[0].BodyJson);
        Assert.Contains("\"location\":\"E0001\"", transport.Requests[^1].BodyJson);
        Assert.DoesNotContain("workspaceId", transport.Requests[^1].BodyJson);
    }

    [Fact]
    public async Task ErrorsMapToApiExceptions()
    {
        // This transport throws if it is ever called, so auth_required must be raised by the
        // client before any request is made.
        var none = new SpellBookApiClient(new FakeTransport(_ => throw new InvalidOperationException("no request expected")), new InMemoryAuthTokenStore());
        Assert.Equal("auth_required", (await Assert.ThrowsAsync<SpellBookApiException>(() => none.ListWorkspacesAsync())).Code);

        // The code and message from a JSON error body are carried over together with the status.
        var notFound = new SpellBookApiClient(new FakeTransport(_ => new SpellBookTransportResponse(404, """{"code":"not_found","message":"No such session."}""")), await SignedIn());
        var error = await Assert.ThrowsAsync<SpellBookApiException>(() => notFound.SetReviewingAsync("nope"));
        Assert.Equal(("not_found", "No such session.", (int?)404), (error.Code, error.Message, error.StatusCode));

        // A 401 with an empty body maps to auth_failed, and an "error" field is used as the
        // message when there is no "message" field.
        Assert.Equal("auth_failed", SpellBookApiException.FromResponse(new SpellBookTransportResponse(401, "")).Code);
        Assert.Equal("boom", SpellBookApiException.FromResponse(new SpellBookTransportResponse(500, """{"error":"boom"}""")).Message);

        // Every call here returns "{}". The missing scan file makes evidence preparation fail
        // first, and session creation fails with bad_response because the body lacks the session
        // data.
        var missing = new SpellBookApiClient(new FakeTransport(_ => new SpellBookTransportResponse(200, "{}")), await SignedIn());
        var prepare = await Assert.ThrowsAsync<SpellBookApiException>(() => missing.ImportReviewedSessionAsync(
            new ReviewSession([Item("i1", "/no/such/scan.png")]), new ImportRequest("E0001", "NM", null)));
        Assert.Equal("scan_evidence_prepare_failed", prepare.Code);
        Assert.Equal("bad_response", (await Assert.ThrowsAsync<SpellBookApiException>(() => missing.CreateSessionAsync(CreateScanSessionRequest.ForDesktopScan("ws")))).Code);
    }

    [Fact]
    public async Task WorkspacesAndBinsAreListed()
    {
        // Paths starting with /me get the workspace list; everything else gets the bin list.
        var transport = new FakeTransport(request => new SpellBookTransportResponse(200, request.Path.StartsWith("/me")
            ? """{"workspaces":[{"wsId":"ws-1","name":"","role":"owner"}]}"""
            : """{"bins":[{"label":"E0001","distinctSkuCount":2,"totalQty":3,"lastUpdated":"2026-12-14"},{"binId":"b7","itemCount":12},{"totalQty":1}]}"""));
        var client = new SpellBookApiClient(transport, await SignedIn());

        // An empty workspace name falls back to the id for DisplayName.
        Assert.Equal("ws-1", Assert.Single(await client.ListWorkspacesAsync()).DisplayName);
        var bins = await client.ListInventoryBinsAsync("ws 1");
        // A bin without a label uses its binId, missing counts become 0, and itemCount stands in
        // for totalQty. A bin with neither a label nor an id is dropped.
        Assert.Equal([new InventoryBinSummary("E0001", 2, 3, "2026-12-14"), new InventoryBinSummary("b7", 0, 12, "")], bins);
        // The workspace id is URL-escaped ("ws 1" becomes ws%201), and fresh=1 and limit=100 are
        // always appended.
        Assert.Equal("GET /inventory?ws=ws%201&fresh=1&limit=100", transport.Calls[^1]);
    }

    [Fact]
    public void ReviewSessionEditsAndGatesImport()
    {
        // An item still needing manual review blocks import, and BuildImportItems throws until it
        // is edited.
        var manual = ReviewSessionItem.NeedsManualReview("i2", "/scans/b.png", "b.png", ScanSessionSources.DesktopScan, "nonfoil");
        var session = new ReviewSession([Item("i1", "/scans/a.png"), manual]);
        Assert.False(session.CanImport);
        Assert.Throws<ReviewSessionException>(() => session.BuildImportItems());

        // Editing fills in the printing and makes the item importable; the built items keep
        // session order.
        session.EditItem("i2", new ReviewItemEdit("sf-2", "Shock", "m21", "159", "foil", 2, 0.8));
        Assert.True(session.CanImport);
        var items = session.BuildImportItems();
        Assert.Equal(["i1", "i2"], items.Select(i => i.ItemId));
        Assert.Equal(("Shock", "foil", 2), (items[1].Name, items[1].Finish, items[1].Count));
        // Editing an unknown id throws, an empty session can't import, and an item with NaN
        // confidence is not importable.
        Assert.Throws<ReviewSessionException>(() => session.EditItem("nope", new ReviewItemEdit("", "", "", "", "", 1, 1)));
        Assert.False(new ReviewSession([]).CanImport);
        Assert.False(Item("i3", "x") with { Confidence = double.NaN } is { IsImportable: true });
    }

    [Fact]
    public void RawCsvIsDeterministicAndQuoted()
    {
        // Fields containing commas or quotes are quoted, with inner quotes doubled. Prices get two
        // decimals and a null price becomes an empty field. Language comes from the argument, and
        // rows end in CRLF.
        var csv = RawScanCsvExport.Generate(
        [
            new RawScanCard("sf-1", "Borrowing 100,000 Arrows", "m11", "146", ScanFinish.Foil, "NM", 3.5, ScanStatus.Confirmed),
            new RawScanCard("sf-2", "Say \"Hi\"", "c14", "197", ScanFinish.Nonfoil, "LP", null, ScanStatus.AutoPlaced),
        ], "en");

        Assert.Equal(
            RawScanCsvExport.Header + "\r\n" +
            "sf-1,\"Borrowing 100,000 Arrows\",m11,146,foil,NM,en,3.50,Confirmed\r\n" +
            "sf-2,\"Say \"\"Hi\"\"\",c14,197,nonfoil,LP,en,,AutoPlaced\r\n",
            csv);
        Assert.Equal("nonfoil", RawScanCsvExport.FinishValue(ScanFinish.Nonfoil));
        Assert.Contains("2026-12-14", RawScanCsvExport.SuggestedFilename("2026-12-14"));
        Assert.EndsWith(".csv", RawScanCsvExport.SuggestedFilename("2026-12-14"));
    }

    [Fact]
    public void ManaboxCsvUsesItsImportTermsAndQuotes() =>
        Assert.Equal(
            "Name,Set code,Collector number,Foil,Quantity,Scryfall ID,Condition\r\n" +
            "\"Borrowing 100,000 Arrows\",m11,146,normal,1,sf-1,NM\r\n",
            ManaboxCsvExport.Generate([new ManaboxExportCard("sf-1", "Borrowing 100,000 Arrows", "m11", "146", ScanFinish.Nonfoil, "NM")]));

    [Fact]
    public async Task EvidenceIsBuiltOncePerScanFile()
    {
        var png = SmallPng();
        var notImage = Path.Combine(Path.GetDirectoryName(png)!, "notes.png");
        File.WriteAllText(notImage, "not an image");

        // Items a and b share one file, so it is encoded once and both uploads reference the same
        // byte array. An empty path is skipped silently. An undecodable file is skipped and listed
        // once in FailedPaths, even though two items point to it.
        var result = await ScanEvidenceUploadBuilder.BuildAsync(
            [Item("a", png), Item("b", png), Item("c", ""), Item("d", notImage), Item("e", notImage)]);

        Assert.Equal(["a", "b"], result.Uploads.Select(u => u.ItemId));
        Assert.Same(result.Uploads[0].ImageData, result.Uploads[1].ImageData);
        Assert.Equal("image/jpeg", result.Uploads[0].ContentType);
        // Metadata carries the source file name and a variant key, and the payload is re-encoded
        // as JPEG even though the input was PNG.
        Assert.Equal("scan.png", result.Uploads[0].Metadata["sourceFile"]);
        Assert.True(result.Uploads[0].Metadata.ContainsKey("variant"));
        Assert.Equal("JPEG", Image.DetectFormat(result.Uploads[0].ImageData)!.Name);
        Assert.Equal([notImage], result.FailedPaths);
    }
}
