/*
 * Runs the Core's API client and card resolver against an in-process card-service server on a free
 * loopback port, so every call is a real HTTP round trip. xUnit calls InitializeAsync before each
 * test, which builds and starts the server and reads back the address it actually bound. Every
 * client and resolver in the tests is pointed at that address. DisposeAsync stops the server
 * afterwards, so each test gets its own server instance.
 */
using Microsoft.AspNetCore.Builder;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SpellBookCapture.Core;
using SpellBookCapture.Core.Import;
using SpellBookCapture.Core.Recognizer;
using SpellBookCapture.Stubs.CardServiceApi;

namespace SpellBookCapture.CardService.Tests;

/// <summary>The Core's card-service clients against the replacement server on a free loopback port.</summary>
public sealed class CardServiceTests : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync; the null-forgiving initializer only satisfies nullable analysis
    /// until then.
    /// </summary>
    private WebApplication _server = null!;
    private string _baseUrl = "";

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick any free port, so concurrent runs don't compete for a fixed one.
        _server = CardServiceServer.Build(["--urls", "http://127.0.0.1:0"]);
        await _server.StartAsync();
        // The real port is known only after StartAsync, so the URL is read from the started server
        // rather than taken from the --urls argument.
        _baseUrl = _server.Urls.First();
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    /// <summary>
    /// Returns a client signed in with the given token; passing null leaves the token store empty,
    /// which exercises the unauthenticated path.
    /// </summary>
    private async Task<SpellBookApiClient> Client(string? token = "token-1")
    {
        var store = new InMemoryAuthTokenStore();
        if (token is not null) await store.WriteAccessTokenAsync(token);
        return new SpellBookApiClient(new HttpSpellBookTransport(_baseUrl), store);
    }

    [Fact]
    public async Task ImportedRowsLandInTheNamedBin()
    {
        var scan = Path.Combine(Directory.CreateTempSubdirectory().FullName, "0001.png");
        using (var image = new Image<Rgba32>(63, 88, new Rgba32(220, 210, 190))) image.SaveAsPng(scan);
        // Both rows are the same printing, nonfoil for a and foil for b, each with quantity 1, so
        // the bin should report two distinct SKUs and a total quantity of 2.
        var items = new[] { "a", "b" }.Select(id => new ReviewSessionItem(
            id, scan, "0001.png", "p-m10-146", "Lightning Bolt", "m10", "146", id == "a" ? "nonfoil" : "foil", 1, 1.0, ScanSessionSources.DesktopScan, scan, false));
        var client = await Client();

        var result = await client.ImportReviewedSessionAsync(new ReviewSession(items), new ImportRequest("E0001", "NM", 0.1m, WorkspaceId: "ws-personal"));

        Assert.Equal(2, result.ImportedCount);
        // The import names ws-personal, so ws-shop must stay empty; bins are listed per workspace.
        var bin = Assert.Single(await client.ListInventoryBinsAsync("ws-personal"));
        Assert.Equal(("E0001", 2, 2), (bin.Label, bin.DistinctSkuCount, bin.TotalQty));
        Assert.Empty(await client.ListInventoryBinsAsync("ws-shop"));
        Assert.Equal(2, (await client.ListWorkspacesAsync()).Count);
    }

    [Fact]
    public async Task ServerErrorsReachTheClient()
    {
        var anonymous = await Client(token: null);
        // With an empty token store the call fails with code auth_required; ImportTests shows the
        // client raises this without sending any request.
        Assert.Equal("auth_required", (await Assert.ThrowsAsync<SpellBookApiException>(() => anonymous.ListWorkspacesAsync())).Code);

        var client = await Client();
        var missing = await Assert.ThrowsAsync<SpellBookApiException>(() => client.SetReviewingAsync("ss-nope"));
        // An unknown session id comes back as session_not_found with status 404, and the server's
        // message naming the id is carried into the exception message.
        Assert.Equal(("session_not_found", 404), (missing.Code, missing.StatusCode!.Value));
        Assert.Contains("ss-nope", missing.Message);

        var session = await client.CreateSessionAsync(CreateScanSessionRequest.ForDesktopScan("ws-personal"));
        // A session that was just created, with no SetReviewingAsync call, is rejected at import
        // with status 409.
        var early = await Assert.ThrowsAsync<SpellBookApiException>(() => client.ImportToPortfolioAsync(session, new ImportRequest("E0001", "NM", null)));
        Assert.Equal(409, early.StatusCode);
    }

    [Fact]
    public async Task CardLookupsResolvePrintingsAndTokenFaces()
    {
        // The resolver reaches the same server by base URL alone, without the authenticated
        // client.
        var resolver = new SpellBookCardResolver(_baseUrl);

        // TMH2 0012 resolves to a single token printing with score 1.0, and its physical token
        // lists both faces in order.
        var token = Assert.Single(await resolver.ResolveSetCollectorAsync("TMH2", "0012", ScanFinish.Nonfoil, "en"));
        Assert.Equal(("Elemental", 1.0), (token.Name, token.Score));
        Assert.Equal(["Elemental", "Construct"], token.PhysicalToken!.Faces.Select(f => f.Name));

        var bolts = await resolver.SearchByNameAsync("lightning bolt", ScanFinish.Nonfoil);
        // A bare name matches every printing of that name; the order isn't fixed, so it is sorted
        // before comparing.
        Assert.Equal(["m10", "m11"], bolts.Select(c => c.SetCode).Order());
        // A trailing set code and collector number in the query narrow the result to that one
        // printing.
        Assert.Equal("m11", Assert.Single(await resolver.SearchByNameAsync("Lightning Bolt M11 149", ScanFinish.Nonfoil)).SetCode);
        // ArtSeriesQuery and TokenTypeQuery build special query strings that the server answers
        // with art-series printings and token printings respectively.
        Assert.Equal(["amh2", "amh2"], (await resolver.SearchByNameAsync(AttributionParser.ArtSeriesQuery("Ragavan"), ScanFinish.Nonfoil)).Select(c => c.SetCode));
        Assert.Equal(["p-tmh2-16"], (await resolver.SearchByNameAsync(AttributionParser.TokenTypeQuery("construct"), ScanFinish.Nonfoil)).Select(c => c.ScryfallId));
        Assert.Empty(await resolver.ResolveSetCollectorAsync("m10", "999", ScanFinish.Nonfoil, "en"));
    }
}
