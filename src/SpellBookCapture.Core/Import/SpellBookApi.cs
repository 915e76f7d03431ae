/*
 * Records describe an API request and response at the transport level, and the exception turns a
 * failed response into an error code, a message and an HTTP status, reading them from a JSON error
 * body when one parses.
 */
using System.Text.Json;

namespace SpellBookCapture.Core.Import;

public sealed record SpellBookTransportRequest(
    string Method,
    string Path,
    string? BearerToken,
    string BodyJson);

public sealed record SpellBookTransportResponse(int StatusCode, string Body);

public sealed class SpellBookApiException : Exception
{
    public SpellBookApiException(string code, string message, int? statusCode = null)
        : base(message)
    {
        Code = code;
        StatusCode = statusCode;
    }

    public string Code { get; }

    public int? StatusCode { get; }

    public static SpellBookApiException FromResponse(SpellBookTransportResponse response)
    {
        var error = TryParseError(response.Body);
        // The code falls back from code to error, then to auth_failed for HTTP 401 or
        // request_failed otherwise; for example, a 401 body {"error":"x"} yields both code and
        // message x.
        return new SpellBookApiException(
            error?.Code ?? error?.Error ?? (response.StatusCode == 401 ? "auth_failed" : "request_failed"),
            error?.Message ?? error?.Error ?? $"SpellBook API request failed with HTTP {response.StatusCode}.",
            response.StatusCode);
    }

    private static ApiError? TryParseError(string body)
    {
        try
        {
            // Web defaults match camelCase property names case-insensitively, and a body that is
            // not JSON returns null, so the fallbacks above apply.
            return JsonSerializer.Deserialize<ApiError>(body, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private sealed record ApiError(string? Code, string? Message, string? Error);
}
