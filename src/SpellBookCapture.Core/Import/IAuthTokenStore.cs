/*
 * Declares async storage for one access token: read it (the result may be null), write it, or
 * clear it.
 */
namespace SpellBookCapture.Core.Import;

public interface IAuthTokenStore
{
    Task<string?> ReadAccessTokenAsync(CancellationToken cancellationToken = default);
    Task WriteAccessTokenAsync(string accessToken, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}
