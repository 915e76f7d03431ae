/*
 * Sends API calls and file uploads over HTTP and returns each reply as a numeric status code plus
 * the full body text. API calls join the trimmed base URL with the request path and add a JSON
 * Accept header, an optional bearer token and an optional UTF-8 JSON body. Uploads PUT raw bytes
 * to an absolute URL with headers supplied by the caller. A non-success status is returned to the
 * caller rather than thrown.
 */
using System.Net.Http.Headers;
using System.Text;

namespace SpellBookCapture.Core.Import;

public sealed class HttpSpellBookTransport : ISpellBookTransport
{
    private readonly HttpClient httpClient;
    private readonly string baseUrl;

    public HttpSpellBookTransport(string baseUrl, HttpClient? httpClient = null)
    {
        // Trailing slashes are trimmed so that a base ending in "/" joined with a path such as
        // "/items" gives one slash, not two.
        this.baseUrl = baseUrl.TrimEnd('/');
        // When no client is passed in, this instance creates its own client and keeps it for every
        // call.
        this.httpClient = httpClient ?? new HttpClient();
    }

    public async Task<SpellBookTransportResponse> SendAsync(SpellBookTransportRequest request, CancellationToken cancellationToken = default)
    {
        using var message = new HttpRequestMessage(new HttpMethod(request.Method), baseUrl + request.Path);
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // A null, empty or whitespace token sends no Authorization header.
        if (!string.IsNullOrWhiteSpace(request.BearerToken))
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", request.BearerToken);
        }

        // Only a null body sends no content; an empty string still sends an empty JSON body.
        if (request.BodyJson is not null)
        {
            message.Content = new StringContent(request.BodyJson, Encoding.UTF8, "application/json");
        }

        using var response = await httpClient.SendAsync(message, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        return new SpellBookTransportResponse((int)response.StatusCode, body);
    }

    public async Task<SpellBookTransportResponse> UploadAsync(SpellBookUploadRequest request, CancellationToken cancellationToken = default)
    {
        using var message = new HttpRequestMessage(HttpMethod.Put, request.Url);
        message.Content = new ByteArrayContent(request.Body);

        // Content headers go on the content; any other header goes on the request.
        foreach (var (name, value) in request.Headers)
        {
            // Headers are first tried as content headers, then as request headers; a name rejected
            // by both is skipped without an error.
            if (!message.Content.Headers.TryAddWithoutValidation(name, value))
            {
                message.Headers.TryAddWithoutValidation(name, value);
            }
        }

        using var response = await httpClient.SendAsync(message, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        return new SpellBookTransportResponse((int)response.StatusCode, body);
    }
}
