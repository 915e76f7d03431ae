/*
 * Pairs an access token with the account email from an OAuth sign-in.
 */
namespace SpellBookCapture.Core.Import;

public sealed record OAuthSignInResult(string AccessToken, string Email);
