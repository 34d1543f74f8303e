/*
 * Makes a random verifier and its S256 challenge, which is the SHA-256 of the verifier's ASCII
 * bytes encoded as base64url without padding.
 */
using System.Security.Cryptography;
using System.Text;

namespace Alletra.Core;

/// PKCE (S256) helpers: a random verifier and its base64url SHA-256 challenge.
public static class Pkce
{
    const string Alphabet =
        "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._~";

    public static string NewVerifier(int length = 64)
    {
        var bytes = RandomNumberGenerator.GetBytes(length);
        var sb = new StringBuilder(length);
        // Each random byte picks one of the 66 allowed characters, so the verifier has exactly
        // length characters.
        foreach (var b in bytes) sb.Append(Alphabet[b % Alphabet.Length]);
        return sb.ToString();
    }

    public static string Challenge(string verifier) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
