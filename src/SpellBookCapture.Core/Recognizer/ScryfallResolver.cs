/*
 * Looks up card printings and name searches directly against the public Scryfall API and turns the
 * returned JSON into Candidate values. A search that carries both a set and a collector number
 * first tries the single-printing lookup that ResolveSetCollectorAsync also uses, and only then
 * falls back to text queries. Every request goes through GetAsync, which turns any failure into
 * null, so each public method returns an empty list instead of throwing for anything but the
 * caller's own cancellation. The constructor adjusts the shared HttpClient's default headers and
 * timeout, so those apply to every later request on that client.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SpellBookCapture.Core.Recognizer;

/// <summary>
/// Scryfall API adapter.
/// Direct Scryfall calls send an explicit User-Agent and Accept header.
/// </summary>
public sealed class ScryfallResolver : ICardResolver
{
    private const string ApiBase = "https://api.scryfall.com";

    private readonly HttpClient _http;

    public ScryfallResolver(HttpClient? http = null)
    {
        // Headers and timeout are only filled in when unset, so a client the caller configured
        // keeps its own values.
        _http = http ?? new HttpClient();

        // Scryfall rejects requests without an informative User-Agent (403).
        if (!_http.DefaultRequestHeaders.UserAgent.Any())
        {
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("SpellBookFinance/1.0 (windows capture; contact support@capture.example)");
        }

        if (!_http.DefaultRequestHeaders.Accept.Any())
        {
            _http.DefaultRequestHeaders.Accept.ParseAdd("application/json;q=0.9,*/*;q=0.8");
        }

        // 100 seconds is HttpClient's built-in default, so only a timeout nobody changed is
        // shortened to 15 seconds.
        if (_http.Timeout == TimeSpan.FromSeconds(100))
        {
            _http.Timeout = TimeSpan.FromSeconds(15);
        }
    }

    public async Task<IReadOnlyList<Candidate>> ResolveSetCollectorAsync(
        string? setCode,
        string collectorNumber,
        ScanFinish finish,
        string? language,
        CancellationToken cancellationToken = default)
    {
        // The printing lookup is addressed by set, so a number without a set finds nothing here.
        if (setCode is null)
        {
            return Array.Empty<Candidate>();
        }

        // The first normalized form that returns a card wins; the rest are not requested.
        foreach (var collector in AttributionParser.NormalizedCollectorLookupCandidates(collectorNumber))
        {
            // Example: set "MH3", number "12", language "ja" gives /cards/mh3/12/ja; with language
            // null, empty or "en" the suffix is left off.
            var url =
                $"{ApiBase}/cards/{Uri.EscapeDataString(setCode.ToLowerInvariant())}/{Uri.EscapeDataString(collector)}";
            if (!string.IsNullOrEmpty(language) && language != "en")
            {
                url += "/" + Uri.EscapeDataString(language);
            }

            var card = await GetAsync<ScryfallCard>(url, cancellationToken);
            if (card is not null)
            {
                // An exact printing match is returned alone with score 1.0, unlike the 0.0 given
                // to search results.
                return new[] { ToCandidate(card, finish, 1.0) };
            }
        }

        return Array.Empty<Candidate>();
    }

    public async Task<IReadOnlyList<Candidate>> SearchByNameAsync(
        string query,
        ScanFinish finish,
        CancellationToken cancellationToken = default)
    {
        var parsed = ManualSearchQueryParser.Parse(query);
        if (parsed is null)
        {
            return Array.Empty<Candidate>();
        }

        if (parsed.SetCode is not null && parsed.CollectorNumber is not null)
        {
            // Language is passed as null here, so this lookup never adds a language suffix to the
            // URL.
            var setCollector = await ResolveSetCollectorAsync(
                parsed.SetCode,
                parsed.CollectorNumber,
                finish,
                null,
                cancellationToken);
            // An empty result falls through to the text search below instead of ending the call.
            if (setCollector.Count > 0)
            {
                return setCollector;
            }
        }

        List<string> scryfallQueries;
        string order;
        string? dir;

        // With a set, the exact-name query runs first and the looser name query only if it finds
        // nothing; results are ordered by set. Without a set, one query returns printings newest
        // release first.
        if (parsed.SetCode is not null)
        {
            scryfallQueries = new List<string>
            {
                ExactNameQuery(parsed.Name) + " set:" + parsed.SetCode,
                parsed.Name + " set:" + parsed.SetCode
            };
            order = "set";
            dir = null;
        }
        else
        {
            scryfallQueries = new List<string> { parsed.Name };
            order = "released";
            dir = "desc";
        }

        // Each query is widened with the include:extras search term.
        var queries = scryfallQueries.Select(q => q + " include:extras").ToList();

        ScryfallList? list = null;
        foreach (var q in queries)
        {
            var url = CardsSearchUrl(q, order, dir);
            list = await GetAsync<ScryfallList>(url, cancellationToken);
            // The loop stops at the first query with any rows; otherwise list keeps the last
            // response, which may be null or hold an empty Data list.
            if (list?.Data is { Count: > 0 })
            {
                break;
            }
        }

        if (list?.Data is null)
        {
            return Array.Empty<Candidate>();
        }

        // At most 40 candidates are returned, all scored 0.0.
        return list.Data.Take(40).Select(c => ToCandidate(c, finish, 0.0)).ToList();
    }

    /// <summary>
    /// Network failures, timeouts, non-success statuses and unreadable bodies all come back as null,
    /// so callers treat them the same as "not found"; the caller's own cancellation is thrown.
    /// </summary>
    private async Task<T?> GetAsync<T>(string url, CancellationToken cancellationToken)
        where T : class
    {
        try
        {
            using var response = await _http.GetAsync(url, cancellationToken);
            if (!response.IsSuccessStatusCode) return null;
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

    private static string ExactNameQuery(string name)
    {
        // Example: Kongming, "Sleeping Dragon" becomes !"Kongming, \"Sleeping Dragon\"", an
        // exact-name term with its inner quotes escaped.
        var escaped = name.Replace("\"", "\\\"");
        return "!\"" + escaped + "\"";
    }

    private static string CardsSearchUrl(string query, string order, string? dir)
    {
        var sb = new StringBuilder(ApiBase);
        sb.Append("/cards/search?");
        sb.Append("q=").Append(Uri.EscapeDataString(query));
        // unique=prints asks for every printing of a matching card rather than one row per card.
        sb.Append("&unique=prints");
        sb.Append("&order=").Append(Uri.EscapeDataString(order));
        if (dir is not null)
        {
            sb.Append("&dir=").Append(Uri.EscapeDataString(dir));
        }

        return sb.ToString();
    }

    private static Candidate ToCandidate(ScryfallCard card, ScanFinish finish, double score)
    {
        // This source gives no signature variant or physical-token data, so those fields are
        // fixed; art series is recognized from the "art_series" layout.
        return new Candidate(
            card.Id,
            card.Name,
            card.Set,
            card.CollectorNumber,
            finish,
            score,
            IsArtSeries: card.Layout == "art_series",
            ArtSeriesVariant: ArtSeriesVariant.Plain,
            Usd: ParsePrice(card.Prices?.Usd),
            UsdFoil: ParsePrice(card.Prices?.UsdFoil),
            PhysicalToken: null,
            Rarity: card.Rarity);
    }

    private static double? ParsePrice(string? raw)
    {
        // Invariant culture keeps "1.25" parsing as 1.25 on machines whose locale uses a decimal
        // comma; null or unparsable text yields null.
        return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// Fields absent from the JSON keep their defaults, so Id, Name, Set and CollectorNumber are
    /// empty strings rather than null.
    /// </summary>
    private sealed class ScryfallCard
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("set")]
        public string Set { get; set; } = "";

        [JsonPropertyName("collector_number")]
        public string CollectorNumber { get; set; } = "";

        [JsonPropertyName("prices")]
        public ScryfallPrices? Prices { get; set; }

        [JsonPropertyName("layout")]
        public string? Layout { get; set; }

        [JsonPropertyName("rarity")]
        public string? Rarity { get; set; }
    }

    private sealed class ScryfallPrices
    {
        [JsonPropertyName("usd")]
        public string? Usd { get; set; }

        [JsonPropertyName("usd_foil")]
        public string? UsdFoil { get; set; }
    }

    private sealed class ScryfallList
    {
        [JsonPropertyName("data")]
        public List<ScryfallCard>? Data { get; set; }
    }
}
