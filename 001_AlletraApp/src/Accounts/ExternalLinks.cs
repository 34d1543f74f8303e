using System;
using System.Threading.Tasks;
using Alletra.Core;
using Windows.System;
namespace Alletra.App.Accounts;
/// <summary>Opens links in the user's own browser and says whether the system launched them. A scheme nobody
/// claims comes back `false`.
///
/// Under automation nothing is launched: the attempted URI is kept for whoever asked, and the launch counts as
/// done.</summary>
static class ExternalLinks
{
    public static Uri? LastTest { get; private set; }

    public static async Task<bool> LaunchAsync(Uri uri)
    {
        // Under UiTest the launch always reports success, so tests can assert on LastTest without
        // a browser opening.
        if (UiTest.Active) { LastTest = uri; return true; }
        return await Launcher.LaunchUriAsync(uri);
    }
}
