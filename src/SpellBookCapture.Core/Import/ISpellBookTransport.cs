/*
 * Declares a transport with separate methods for a plain request and an upload, both returning a
 * SpellBookTransportResponse.
 */
namespace SpellBookCapture.Core.Import;

public interface ISpellBookTransport
{
    Task<SpellBookTransportResponse> SendAsync(
        SpellBookTransportRequest request,
        CancellationToken cancellationToken = default);

    Task<SpellBookTransportResponse> UploadAsync(
        SpellBookUploadRequest request,
        CancellationToken cancellationToken = default);
}
