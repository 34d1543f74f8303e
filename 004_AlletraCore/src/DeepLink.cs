using System.Text;

namespace Alletra.Core;

/// <summary>
/// Makes sense of a alletra:// link: the thing Windows calls us with when the browser finishes signing someone in, a join
/// code off a colleague's invite, or a return from Stripe. Kept here so the URL handling is testable without a window.
/// </summary>
public static class DeepLink
{
    public enum Kind { AuthCallback, Join, Billing, Upgrade, Project, Unknown }

    /// <summary>Pulls our link out of a raw command line. Null when the app was started normally.</summary>
    public static Uri? Find(string? arguments)
    {
        // Null, empty or whitespace-only input means a normal launch with no link.
        if (string.IsNullOrWhiteSpace(arguments))
        {
            return null;
        }
        foreach (var argument in Split(arguments))
        {
            // The first argument that both starts with the scheme and parses as an absolute URI
            // wins; later ones are ignored.
            if (argument.StartsWith("alletra:", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(argument, UriKind.Absolute, out var uri))
            {
                return uri;
            }
        }
        return null;
    }

    /// <summary>Windows hands registered protocols over as arguments that may be quoted and embed spaces. Find the link inside.</summary>
    public static Uri? Find(IEnumerable<string> args) =>
        args.Select(a => Find(a.Contains(' ') && !a.StartsWith("alletra:", StringComparison.OrdinalIgnoreCase) ? a : $"\"{a}\""))
            .FirstOrDefault(u => u != null);

    /// <summary>
    /// Splits on spaces outside double quotes and drops the quote marks themselves. For example, a
    /// "b c" d yields a, b c, d; runs of spaces yield no empty items.
    /// </summary>
    private static IEnumerable<string> Split(string line)
    {
        var current = new StringBuilder();
        var quoted = false;
        foreach (var c in line)
        {
            if (c == '"')
            {
                quoted = !quoted;
            }
            else if (c == ' ' && !quoted)
            {
                if (current.Length > 0) { yield return current.ToString(); current.Clear(); }
            }
            else
            {
                current.Append(c);
            }
        }
        if (current.Length > 0)
        {
            yield return current.ToString();
        }
    }

    /// <summary>Which of ours this is, by its host.</summary>
    public static Kind Classify(Uri link)
    {
        // The host decides the kind, compared case-insensitively; anything else is Unknown.
        return (link.Host.ToLowerInvariant()) switch
        {
            "auth-callback" => Kind.AuthCallback,
            "join" => Kind.Join,
            "billing" => Kind.Billing,
            "upgrade" => Kind.Upgrade,
            "project" => Kind.Project,
            _ => Kind.Unknown
        };
    }

    /// <summary>The invite code out of <c>alletra://join/CODE</c>, or null if there isn't one.</summary>
    public static string? JoinCode(Uri link)
    {
        var code = link.AbsolutePath.Trim('/');
        return string.IsNullOrEmpty(code) ? null : Uri.UnescapeDataString(code).ToUpperInvariant();
    }

    /// <summary>The id out of <c>alletra://project/{id}</c>, or null if there isn't one.</summary>
    public static Guid? ProjectId(Uri link)
    {
        // Anything that doesn't unescape to a valid Guid, including an empty path, gives null.
        return Guid.TryParse(Uri.UnescapeDataString(link.AbsolutePath.Trim('/')), out var id) ? id : null;
    }
}
