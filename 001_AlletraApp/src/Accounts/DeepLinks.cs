using Microsoft.Win32;
using System;
using System.IO;
using System.Security;
using System.Threading.Tasks;
using Alletra.Core;
namespace Alletra.App.Accounts;
/// <summary>Registers the <c>alletra://</c> scheme for the current user and routes links that arrive: the sign-in
/// callback is completed by the core; the rest are handed to whoever listens here.</summary>
static class DeepLinks
{
    /// <summary>Where the scheme keys live. The real scheme at HKCU\Software\Classes; a test points this
    /// elsewhere.</summary>
    static string Root => Environment.GetEnvironmentVariable("ALLETRA_PROTOCOL_ROOT") is { Length: > 0 } s
        ? s : @"Software\Classes";

    /// <summary>Registers `alletra://` to launch this build, and repairs the command when it doesn't point at this
    /// build. Values already right are left untouched.</summary>
    public static void Register(string? exe = null)
    {
        try
        {
            // Without a process path there is nothing to point the scheme at, so registration is
            // skipped.
            exe ??= Environment.ProcessPath ?? "";
            if (exe.Length == 0) return;
            // Both the path and the link are quoted so spaces in either survive; %1 is the link
            // being launched.
            var command = $"\"{exe}\" \"%1\"";
            using var scheme = Registry.CurrentUser.CreateSubKey($@"{Root}\alletra")!;
            // Each value is compared before writing, so an already correct registration leaves the
            // registry untouched.
            if (scheme.GetValue("") as string != "URL:Alletra") scheme.SetValue("", "URL:Alletra");
            // Without this value browsers refuse to launch the scheme at all.
            if (scheme.GetValue("URL Protocol") is null) scheme.SetValue("URL Protocol", "");
            // The icon is taken from the first resource of the executable.
            using (var icon = scheme.CreateSubKey("DefaultIcon")!) if (icon.GetValue("") as string != $"\"{exe}\",0") icon.SetValue("", $"\"{exe}\",0");
            using var shell = scheme.CreateSubKey(@"shell\open\command")!;
            if (shell.GetValue("") as string != command) shell.SetValue("", command);
        }
        catch (Exception error) when (error is SecurityException or UnauthorizedAccessException or IOException)
        {
            // Without the scheme, links simply don't reach the app.
        }
    }

    /// <summary>What the scheme is currently pointed at: this build's own command, or something else's.
    /// Null where nothing can be read.</summary>
    public static string? RegisteredCommand()
    {
        // This opens the key read-only and returns null when it is absent, so checking
        // registration never creates keys.
        using var key = Registry.CurrentUser.OpenSubKey($@"{Root}\alletra\shell\open\command");
        return key?.GetValue("") as string;
    }

    public static Uri? Find(string? arguments) => DeepLink.Find(arguments);

    /// <summary>True: the sign-in completed and the page should leave the login box. False: the link was ours
    /// but did not produce a session.</summary>
    public static event Action<bool>? SignedInByLink;

    /// <summary>A link arrived but couldn't be used.</summary>
    public static event Action<string>? LinkFailed;

    /// <summary>An invitation was opened, with the code pulled out of it, for the sign-in entry view to take up.</summary>
    public static event Action<string>? InviteReceived;

    /// <summary>The browser's way back from checkout.</summary>
    public static event Action<Uri>? BillingReturned;

    /// <summary>`alletra://upgrade` - someone asked for more.</summary>
    public static event Action? UpgradeRequested;

    /// <summary>A project this person is in. Routed <i>by id</i>, never by a file path. The id isn't checked for
    /// being in this person's list here.</summary>
    public static event Action<System.Guid>? ProjectRequested;

    /// <summary>Consumes a link the app was launched with. Anything which isn't one of ours is ignored here and
    /// left to the routes which already handle it.</summary>
    public static async Task HandleAsync(Uri link)
    {
        try
        {
            // Kinds not listed here, and invite or project links without a usable code or id, fall
            // through silently.
            switch (DeepLink.Classify(link))
            {
            case DeepLink.Kind.AuthCallback:
                // Unlike the other kinds, this one awaits the core; its exceptions surface through
                // LinkFailed rather than SignedInByLink.
                var signedIn = await Cloud.Shared.HandleAuthLinkAsync(link);
                SignedInByLink?.Invoke(signedIn);
                break;
            case DeepLink.Kind.Join when DeepLink.JoinCode(link) is { } code:
                InviteReceived?.Invoke(code);
                break;
            case DeepLink.Kind.Billing:
                BillingReturned?.Invoke(link); break;
            case DeepLink.Kind.Upgrade:
                UpgradeRequested?.Invoke(); break;
            case DeepLink.Kind.Project when DeepLink.ProjectId(link) is { } id:
                ProjectRequested?.Invoke(id);
                break;
            }
        }
        catch (Exception error)
        {
            // Any failure, including from a listener, is turned into a user-facing message instead
            // of escaping.
            LinkFailed?.Invoke(CloudMessages.Describe(error));
        }
    }
}
