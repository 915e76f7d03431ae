/*
 * Tests the two card resolvers over faked HTTP: SpellBookCardResolver, which queries the card
 * service and can hand a request on to another resolver, and ScryfallResolver. FakeHandler builds
 * each response from a function of the request URI and logs every URL, so a test can check paths
 * and query encoding and can count requests to spot caching. FixedResolver acts as the fallback,
 * and its id in a result shows the request reached it.
 */
using System.Net;
using SpellBookCapture.Core;
using SpellBookCapture.Core.Recognizer;

namespace SpellBookCapture.Core.Tests;

public class ResolverTests
{
    internal sealed class FakeHandler(Func<Uri, (HttpStatusCode, string)> answer) : HttpMessageHandler
    {
        public List<string> Urls { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The URL is logged before the reply is built, so the list length equals the number of
            // requests actually sent.
            Urls.Add(request.RequestUri!.AbsoluteUri);
            var (status, body) = answer(request.RequestUri);
            // The body is always labelled JSON, even when it is not.
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json") });
        }
    }

    private sealed class FixedResolver(string id) : ICardResolver
    {
        /// <summary>
        /// Returns one full-score candidate for any set and number, and passes a null set through
        /// as "".
        /// </summary>
        public Task<IReadOnlyList<Candidate>> ResolveSetCollectorAsync(string? setCode, string collectorNumber, ScanFinish finish, string language, CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<Candidate>>([new Candidate(id, "Fallback", setCode ?? "", collectorNumber, finish, 1.0)]);

        public Task<IReadOnlyList<Candidate>> SearchByNameAsync(string query, ScanFinish finish, CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<Candidate>>([]);
    }

    /// <summary>
    /// Prices arrive as strings and the face price as a number. The upper-case "SIGNATURE" is
    /// expected to map to ArtSeriesVariant.Signature, and the physical token has two faces and its
    /// own best price of 0.75.
    /// </summary>
    private const string Token = """
        {"scryfallId":"tok-1","name":"Elemental","setCode":"tmh2","collectorNumber":"12","priceUsd":"0.30","priceUsdFoil":null,"rarity":"common",
         "isArtSeries":false,"artSeriesVariant":"SIGNATURE","physicalToken":{"name":"Elemental // Shapeshifter","tcgplayerId":7,"collectorNumber":"12","bestPriceUsd":"0.75",
         "faces":[{"name":"Elemental","setCode":"tmh2","collectorNumber":"12","priceUsd":0.3},{"name":"Shapeshifter","setCode":"tmh2","collectorNumber":"13"}]}}
        """;

    [Fact]
    public async Task CardServiceHitsAreMappedAndCached()
    {
        // The resolve-printing path gets the found wrapper and any other path gets a search list.
        var handler = new FakeHandler(uri => uri.AbsolutePath == "/cards/resolve-printing"
            ? (HttpStatusCode.OK, "{\"found\":true,\"printing\":" + Token + "}")
            : (HttpStatusCode.OK, "{\"data\":[" + Token + "]}"));
        // The base URL ends in a slash, yet the URL checked below has no doubled slash.
        var resolver = new SpellBookCardResolver("http://cards.test/", http: new HttpClient(handler));

        var hit = Assert.Single(await resolver.ResolveSetCollectorAsync("tmh2", "12", ScanFinish.Foil, "en"));
        // An exact printing scores 1.0 and keeps the requested Foil finish, even though
        // priceUsdFoil is null.
        Assert.Equal(("tok-1", 1.0, ScanFinish.Foil, ArtSeriesVariant.Signature), (hit.ScryfallId, hit.Score, hit.Finish, hit.ArtSeriesVariant));
        // With the foil price null, the effective price falls back to priceUsd.
        Assert.Equal(0.30, hit.EffectivePriceUsd);
        Assert.Equal(0.75, hit.PhysicalToken!.BestPriceUsd);
        Assert.Equal(["Elemental", "Shapeshifter"], hit.PhysicalToken.Faces.Select(f => f.Name));
        Assert.Equal("http://cards.test/cards/resolve-printing?set=tmh2&number=12", handler.Urls[0]);

        await resolver.ResolveSetCollectorAsync("tmh2", "12", ScanFinish.Foil, "en");
        // The repeat lookup sent no request, so the hit was cached.
        Assert.Single(handler.Urls);

        var named = Assert.Single(await resolver.SearchByNameAsync("Elemental t:token", ScanFinish.Nonfoil));
        // A name search scores 0.0, below an exact printing.
        Assert.Equal(0.0, named.Score);
        // The space is encoded as %20 and the colon as %3A.
        Assert.Equal("http://cards.test/cards/search?q=Elemental%20t%3Atoken", handler.Urls[1]);
    }

    [Fact]
    public async Task MissesAndFailuresGoToTheFallback()
    {
        // The printing lookup misses and the search fails with a 500.
        var handler = new FakeHandler(uri => uri.AbsolutePath == "/cards/resolve-printing"
            ? (HttpStatusCode.OK, "{\"found\":false}")
            : (HttpStatusCode.InternalServerError, ""));
        var resolver = new SpellBookCardResolver("http://cards.test", new FixedResolver("fallback"), new HttpClient(handler));

        Assert.Equal("fallback", (await resolver.ResolveSetCollectorAsync("m11", "146", ScanFinish.Nonfoil, "en"))[0].ScryfallId);
        await resolver.ResolveSetCollectorAsync("m11", "146", ScanFinish.Nonfoil, "en");
        // Two requests for two identical lookups, so a miss is not cached.
        Assert.Equal(2, handler.Urls.Count);
        // A failed search gives an empty list instead of throwing, with the fallback and, below,
        // without it.
        Assert.Empty(await resolver.SearchByNameAsync("Bolt", ScanFinish.Nonfoil));
        Assert.Empty(await new SpellBookCardResolver("http://cards.test", http: new HttpClient(handler)).SearchByNameAsync("Bolt", ScanFinish.Nonfoil));

        // A success status with a body that is no JSON (a proxy's error page), and a number read without a set.
        var proxyPage = new SpellBookCardResolver("http://cards.test", new FixedResolver("fallback"), new HttpClient(new FakeHandler(_ => (HttpStatusCode.OK, "<html>Bad gateway</html>"))));
        Assert.Equal("fallback", (await proxyPage.ResolveSetCollectorAsync("m11", "146", ScanFinish.Nonfoil, "en"))[0].ScryfallId);
        Assert.Equal("fallback", (await resolver.ResolveSetCollectorAsync(null, "146", ScanFinish.Nonfoil, "en"))[0].ScryfallId);
    }

    [Fact]
    public async Task ScryfallLooksUpPrintingsAndSearches()
    {
        // Scryfall-shaped JSON with usd as a string and usd_foil null.
        const string bolt = """{"id":"sf-bolt","name":"Lightning Bolt","set":"m11","collector_number":"146","rarity":"common","layout":"normal","prices":{"usd":"1.50","usd_foil":null}}""";
        // Only these paths succeed, so any other URL the resolver builds gets a 404.
        var handler = new FakeHandler(uri => uri.AbsolutePath switch
        {
            "/cards/m11/146" or "/cards/m11/146/de" => (HttpStatusCode.OK, bolt),
            "/cards/search" => (HttpStatusCode.OK, "{\"data\":[" + bolt + "]}"),
            _ => (HttpStatusCode.NotFound, "{}"),
        });
        var resolver = new ScryfallResolver(new HttpClient(handler));

        // An upper-case set and a zero-padded number still reach /cards/m11/146, and English adds
        // no language segment.
        var hit = Assert.Single(await resolver.ResolveSetCollectorAsync("M11", "0146", ScanFinish.Nonfoil, "en"));
        Assert.Equal(("sf-bolt", 1.0, 1.5), (hit.ScryfallId, hit.Score, hit.EffectivePriceUsd!.Value));
        Assert.Single(await resolver.ResolveSetCollectorAsync("m11", "146", ScanFinish.Nonfoil, "de"));
        // Any language other than English is added as the last path segment.
        Assert.EndsWith("/cards/m11/146/de", handler.Urls[^1]);
        // A 404 gives an empty list, and a null language is accepted.
        Assert.Empty(await resolver.ResolveSetCollectorAsync("m11", "999", ScanFinish.Nonfoil, null));
        // Without a set, and with no fallback, the lookup is empty.
        Assert.Empty(await resolver.ResolveSetCollectorAsync(null, "146", ScanFinish.Nonfoil, "en"));

        var named = Assert.Single(await resolver.SearchByNameAsync("Lightning Bolt M11", ScanFinish.Nonfoil));
        Assert.Equal(0.0, named.Score);
        // The trailing "M11" in the name becomes a set:m11 filter in the encoded query.
        Assert.Contains("set%3Am11", handler.Urls[^1]);
        // A whitespace-only name gives an empty list.
        Assert.Empty(await resolver.SearchByNameAsync(" ", ScanFinish.Nonfoil));
    }
}
