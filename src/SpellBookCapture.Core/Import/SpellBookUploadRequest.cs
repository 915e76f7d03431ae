/*
 * Describes an upload: the target URL, the raw body bytes and the headers to send.
 */
namespace SpellBookCapture.Core.Import;

public sealed record SpellBookUploadRequest(
    Uri Url,
    byte[] Body,
    IReadOnlyDictionary<string, string> Headers);
