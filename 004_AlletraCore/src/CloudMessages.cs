/*
 * Turns exceptions and auth-server messages into short sentences for the user. Describe picks a
 * sentence by exception type, and refused connections are worded by CloudConfig.IsLocal.
 * FriendlyAuth lowercases the server text, checks substrings in a fixed order and returns the
 * sentence for the first match, or the original text.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace Alletra.Core;

/// <summary>
/// Turns whatever a cloud call threw into one plain sentence for the user, so no screen has to know what an HttpRequestException is.
/// </summary>
public static class CloudMessages
{
    /// <summary>
    /// Arm order matters: the refused-connection pattern must come before the bare
    /// HttpRequestException arm, or that arm would catch it first.
    /// </summary>
    public static string Describe(Exception error) => error switch
    {
        CloudException cloudException => cloudException.Message,
        TaskCanceledException or TimeoutException or OperationCanceledException => "Alletra Teams took too long to answer. Check your connection and try again.",
        HttpRequestException
        {
            // Only a SocketException inner error whose code is ConnectionRefused matches here;
            // other socket errors fall through to the offline sentence.
            InnerException: System.Net.Sockets.SocketException { SocketErrorCode: System.Net.Sockets.SocketError.ConnectionRefused }
        } => CloudConfig.IsLocal
            ? "Can't reach Alletra Teams. Start the local server first."
            : "Can't reach Alletra Teams. Check your connection.",
        HttpRequestException => "You're offline. Check your connection and try again.",
        _ => error.Message
    };

    /// <summary>Gotrue's own English sentences, turned into something a person would say.</summary>
    public static string FriendlyAuth(string message)
    {
        // Invariant lowercasing makes every check case-insensitive, so "Invalid Login Credentials"
        // still matches.
        var m = message.ToLowerInvariant();
        if (m.Contains("invalid login credentials"))
        {
            return "That email and password don't match. Try again, or reset your password.";
        }
        if (m.Contains("already registered") || m.Contains("already been registered"))
        {
            return "There's already an account with this email. Sign in instead.";
        }
        if (m.Contains("email not confirmed"))
        {
            return "Confirm your email first: open the link we sent you.";
        }
        if (m.Contains("password should be") || m.Contains("weak password"))
        {
            return "Choose a longer password: at least 6 characters.";
        }
        if (m.Contains("unable to validate email") || m.Contains("invalid email"))
        {
            return "That email doesn't look right.";
        }
        if (m.Contains("for security purposes") || m.Contains("rate limit"))
        {
            return "Too many tries. Wait a minute, then try again.";
        }
        // This comes last, and "expired" is broad, so an earlier match wins: text containing both
        // "rate limit" and "expired" gets the too-many-tries sentence.
        if (m.Contains("code verifier") || m.Contains("flow state") || m.Contains("expired") || m.Contains("invalid flow"))
        {
            return "That link has expired or was opened somewhere else. Sign in with your email and password, or ask for a new link.";
        }
        // Unmatched text is returned unchanged, with its original casing.
        return message;
    }
}
