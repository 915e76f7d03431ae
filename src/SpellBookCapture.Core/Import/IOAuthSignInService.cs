/*
 * Declares a sign-in service that takes an OAuthProvider, either Google or Code, and returns an
 * OAuthSignInResult.
 */
namespace SpellBookCapture.Core.Import;

public enum OAuthProvider
{
    Google,
    Code,
}

public interface IOAuthSignInService
{
    Task<OAuthSignInResult> SignInAsync(
        OAuthProvider provider,
        CancellationToken cancellationToken = default);
}
