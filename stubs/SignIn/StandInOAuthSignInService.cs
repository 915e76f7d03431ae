// Stand-in for the account sign-in service (Google / email code). Not a sign-in: it hands out a
// fresh random token that the stand-in card service (stubs/CardServiceApi) accepts.
using System.Security.Cryptography;
using SpellBookCapture.Core.Import;

namespace SpellBookCapture.Stubs.SignIn;

/// <summary>Answers every sign-in with a new random access token and an email naming the provider.</summary>
public sealed class StandInOAuthSignInService : IOAuthSignInService
{
    public Task<OAuthSignInResult> SignInAsync(OAuthProvider provider, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        return Task.FromResult(new OAuthSignInResult(token, $"{provider.ToString().ToLowerInvariant()}-user@stand-in.invalid"));
    }
}
