using Windows.ApplicationModel.DataTransfer;

using Microsoft.UI.Xaml;

namespace Alletra.App;

/// <summary>
/// `Clipboard.SetContent` fails with "OpenClipboard failed (0x800401D0)" whenever another window
/// holds the clipboard at that moment. <c>Set</c> retries a few times with short waits and
/// reports false instead of throwing.
/// </summary>
internal static class SafeClipboard
{
    /// <summary>Under the UI test: how many more tries are refused with COMException, and the
    /// text the last copy placed.</summary>
    public static int TestBusyTries;
    public static string TestLastText;

    public static bool Set(DataPackage data)
    {
        // At most six tries with 60 ms waits, so a busy clipboard blocks the calling thread for
        // about 360 ms before giving up.
        for (var i = 0; i < 6; i++)
        {
            try
            {
                // Under the suite the real Windows Clipboard is never written -- that would
                // clobber the user's clipboard on every run. TestBusyTries simulates the
                // documented OpenClipboard refusal; TestLastText is what the copy placed.
                if (UiTest.Active)
                {
                    if (TestBusyTries > 0)
                    {
                        // Each refused try uses one count; with TestBusyTries at 6 or more every
                        // try fails and Set returns false.
                        TestBusyTries--;
                        throw new System.Runtime.InteropServices.COMException("OpenClipboard failed", unchecked((int)0x800401D0));
                    }

                    // Blocks on the async read; only text content is recorded, anything else is
                    // marked "(not text)".
                    TestLastText = data.GetView().Contains(StandardDataFormats.Text) ? data.GetView().GetTextAsync().AsTask().GetAwaiter().GetResult() : "(not text)";
                    return true;
                }

                Clipboard.SetContent(data);
                // A failed Flush leaves the content set; the copy still counts.
                try
                {
                    Clipboard.Flush();
                }
                catch (Exception)
                {
                }

                return true;
            }
            catch (Exception e) when (e is System.Runtime.InteropServices.COMException or UnauthorizedAccessException or InvalidOperationException)
            {
                // Only these exception types are retried; any other leaves Set at once.
                Thread.Sleep(60);
            }
        }

        return false;
    }

    public static bool SetText(string text)
    {
        // Plain text wrapped as a copy operation, then sent through the same retry path.
        var data = new DataPackage { RequestedOperation = DataPackageOperation.Copy };
        data.SetText(text);
        return Set(data);
    }
}
