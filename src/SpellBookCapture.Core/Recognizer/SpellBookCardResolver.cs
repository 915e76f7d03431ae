/*
 * Resolves printings and name searches through a configurable HTTP API, keeping successful answers
 * in memory and delegating to an optional fallback resolver when a request fails or finds nothing.
 * Each public method follows the same path: check its cache, request through GetAsync, map the
 * rows to Candidate values, store them, and otherwise pass the untouched arguments to the
 * fallback. Only results from this API are cached; fallback answers and empty results are not, so
 * a later identical call asks the API again. The two caches are ConcurrentDictionary instances
 * with no size limit or expiry, shared by all concurrent callers for the life of the instance.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SpellBookCapture.Core.Recognizer;

/// <summary>
/// SpellBook API adapter.
/// Falls back to the given resolver when the API is unreachable or finds nothing.
/// </summary>
public sealed class SpellBookCardResolver : ICardResolver
{
    private readonly string _base;
    private readonly HttpClient _http;
    private readonly ICardResolver? _fallback;
    /// <summary>
    /// When two calls race on the same key, TryAdd keeps the first stored list and the later one is
    /// still returned to its own caller.
    /// </summary>
    private readonly ConcurrentDictionary<string, IReadOnlyList<Candidate>> _resolveCache = new();
    private readonly ConcurrentDictionary<string, IReadOnlyList<Candidate>> _searchCache = new();

    public SpellBookCardResolver(string apiBase, ICardResolver? fallback = null, HttpClient? http = null)
    {
        _base = apiBase.TrimEnd('/');
        _fallback = fallback;
        _http = http ?? new HttpClient();
        if (!_http.DefaultRequestHeaders.Accept.Any())
        {
            _http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        }

        // Only HttpClient's untouched 100-second default is shortened, here to 10 seconds.
        if (_http.Timeout == TimeSpan.FromSeconds(100))
        {
            _http.Timeout = TimeSpan.FromSeconds(10);
        }
    }

    public async Task<IReadOnlyList<Candidate>> ResolveSetCollectorAsync(
        string? setCode,
        string collectorNumber,
        ScanFinish finish,
        string? language,
        CancellationToken cancellationToken = default)
    {
        var cacheKey = $"{setCode}\u001f{collectorNumber}\u001f{finish}\u001f{language}";
        if (_resolveCache.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }

        // A null set is sent as an empty set parameter; the language argument is not sent to this
        // API and only reaches the fallback.
        var path = "/cards/resolve-printing?set=" + Uri.EscapeDataString(setCode ?? "") +
                   "&number=" + Uri.EscapeDataString(collectorNumber);

        var envelope = await GetAsync<PrintingEnvelope>(path, cancellationToken);
        // A response counts as a hit only when found is true and a printing object is present; any
        // other shape goes to the fallback.
        if (envelope is { Found: true, Printing: { } printing })
        {
            var candidates = new[] { ToCandidate(printing, finish, 1.0) };
            _resolveCache.TryAdd(cacheKey, candidates);
            return candidates;
        }

        if (_fallback is null)
        {
            return Array.Empty<Candidate>();
        }

        return await _fallback.ResolveSetCollectorAsync(setCode, collectorNumber, finish, language, cancellationToken);
    }

    public async Task<IReadOnlyList<Candidate>> SearchByNameAsync(
        string query,
        ScanFinish finish,
        CancellationToken cancellationToken = default)
    {
        var cacheKey = $"{query}\u001f{finish}";
        if (_searchCache.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }

        // The raw query text is forwarded unparsed, and the same text goes unchanged to the
        // fallback.
        var path = "/cards/search?q=" + Uri.EscapeDataString(query);
        var envelope = await GetAsync<SearchEnvelope>(path, cancellationToken);
        if (envelope?.Data is { Count: > 0 } rows)
        {
            // At most 40 rows become candidates, each scored 0.0.
            var candidates = rows.Take(40).Select(p => ToCandidate(p, finish, score: 0.0)).ToList();
            _searchCache.TryAdd(cacheKey, candidates);
            return candidates;
        }

        if (_fallback is null)
        {
            return Array.Empty<Candidate>();
        }

        return await _fallback.SearchByNameAsync(query, finish, cancellationToken);
    }

    private async Task<T?> GetAsync<T>(string path, CancellationToken cancellationToken) where T : class
    {
        try
        {
            // Failures and unreadable bodies are mapped to null the same way as in the direct
            // resolver, which is what routes a call to the fallback.
            using var response = await _http.GetAsync(_base + path, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            return await response.Content.ReadFromJsonAsync<T>(cancellationToken);
        }
        catch (HttpRequestException)
        {
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    private static Candidate ToCandidate(Printing p, ScanFinish finish, double score)
    {
        return new Candidate(
            p.ScryfallId,
            p.Name,
            p.SetCode,
            p.CollectorNumber ?? "",
            finish,
            score,
            IsArtSeries: p.IsArtSeries ?? false,
            ArtSeriesVariant: ParseVariant(p.ArtSeriesVariant),
            Usd: ParsePrice(p.PriceUsd),
            UsdFoil: ParsePrice(p.PriceUsdFoil),
            PhysicalToken: ToPhysicalToken(p.PhysicalToken),
            Rarity: p.Rarity);
    }

    private static PhysicalTokenMetadata? ToPhysicalToken(PhysicalToken? token)
    {
        var faces = token?.Faces;
        // A token with no faces is dropped entirely, even if it has a name or price; a "faces":
        // null in the JSON overrides the empty-list default and is caught here too.
        if (faces is null || faces.Count == 0)
        {
            return null;
        }

        return new PhysicalTokenMetadata(
            token!.Name,
            token.TcgplayerId,
            token.CollectorNumber,
            token.BestPriceUsd,
            token.Faces.Select(face => new PhysicalTokenFace(
                face.Name,
                face.SetCode,
                face.CollectorNumber,
                face.PriceUsd)).ToList());
    }

    private static ArtSeriesVariant ParseVariant(string? raw)
    {
        // Only "signature" in any letter case maps to Signature; null and every other value give
        // Plain.
        return string.Equals(raw, "signature", StringComparison.OrdinalIgnoreCase)
            ? ArtSeriesVariant.Signature
            : ArtSeriesVariant.Plain;
    }

    private static double? ParsePrice(string? raw)
    {
        // Invariant culture keeps "1.25" parsing as 1.25 on machines whose locale uses a decimal
        // comma; null or unparsable text yields null.
        return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    private sealed class PrintingEnvelope
    {
        [JsonPropertyName("found")]
        public bool Found { get; set; }

        [JsonPropertyName("printing")]
        public Printing? Printing { get; set; }
    }

    private sealed class SearchEnvelope
    {
        [JsonPropertyName("data")]
        public List<Printing>? Data { get; set; }
    }

    private sealed class Printing
    {
        [JsonPropertyName("scryfallId")]
        public string ScryfallId { get; set; } = "";

        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("setCode")]
        public string SetCode { get; set; } = "";

        [JsonPropertyName("collectorNumber")]
        public string? CollectorNumber { get; set; }

        [JsonPropertyName("priceUsd")]
        public string? PriceUsd { get; set; }

        [JsonPropertyName("priceUsdFoil")]
        public string? PriceUsdFoil { get; set; }

        [JsonPropertyName("rarity")]
        public string? Rarity { get; set; }

        [JsonPropertyName("isArtSeries")]
        public bool? IsArtSeries { get; set; }

        [JsonPropertyName("artSeriesVariant")]
        public string? ArtSeriesVariant { get; set; }

        [JsonPropertyName("physicalToken")]
        public PhysicalToken? PhysicalToken { get; set; }
    }

    private sealed class PhysicalToken
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("tcgplayerId")]
        public int? TcgplayerId { get; set; }

        [JsonPropertyName("collectorNumber")]
        public string CollectorNumber { get; set; } = "";

        [JsonPropertyName("bestPriceUsd")]
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public double? BestPriceUsd { get; set; }

        [JsonPropertyName("faces")]
        public List<PhysicalTokenFacePayload> Faces { get; set; } = new();
    }

    private sealed class PhysicalTokenFacePayload
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("setCode")]
        public string SetCode { get; set; } = "";

        [JsonPropertyName("collectorNumber")]
        public string CollectorNumber { get; set; } = "";

        [JsonPropertyName("priceUsd")]
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public double? PriceUsd { get; set; }
    }
}
