/*
 * Holds a single access token in memory for the life of the instance. A write replaces the token,
 * a clear sets it to null, and a read returns the current value as an already-completed task.
 */
namespace SpellBookCapture.Core.Import;

public sealed class InMemoryAuthTokenStore : IAuthTokenStore
{
    private string? accessToken;

    public Task<string?> ReadAccessTokenAsync(CancellationToken cancellationToken = default) => Task.FromResult(accessToken);

    public Task WriteAccessTokenAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        this.accessToken = accessToken;
        return Task.CompletedTask;
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        accessToken = null;
        return Task.CompletedTask;
    }
}
