using Alletra.App.Claude;
using Alletra.Core;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage.Streams;

namespace Alletra.App.Plans;

/// <summary>
/// The media layer's desktop wiring: one transfer for the process, the library,
/// sharing, and shelf thumbnails.
/// </summary>
internal static class MediaHost
{
    static readonly object gate = new();

    static MediaTransfer? transfer;
    static WorkspaceLibrary? library;
    static ShareService? share;

    /// <summary>The live shelf thumbnails, by item.</summary>
    static readonly Dictionary<Guid, BitmapImage> thumbnails = [];

    public static MediaTransfer Transfer
    {
        get
        {
            // One lock guards the transfer, library, share and thumbnail cache, so each is created
            // only once.
            lock (gate)
            {
                if (transfer is not null) return transfer;
                AiServices.Ensure();
                transfer = new MediaTransfer(
                    AiServices.Http, () => CloudConfig.MediaUrl, c => Cloud.Shared.AccessTokenAsync(c),
                    new PreferencePendingUploads(new SettingsPreferences()));
                transfer.StorageFull += team =>
                {
                    var biller = Billing.Shared;
                    // An upgrade reason already showing is kept; storage-full only fills an empty
                    // slot.
                    biller.Upgrade ??= new UpgradeReason.StorageFull(team);
                    biller.RefreshSoon(0.5);
                };
                return transfer;
            }
        }
    }

    /// <summary>The whole account's library, on this machine.</summary>
    public static WorkspaceLibrary Library
    {
        // Library and Share both read Transfer while holding gate; this nesting works because C#
        // locks are re-entrant.
        get { lock (gate) return library ??= new WorkspaceLibrary(Cloud.Shared, Transfer, new WindowsLibraryProbe(),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alletra", "Library")); }
    }

    public static ShareService Share
    {
        get { lock (gate) return share ??= new ShareService(Cloud.Shared, Transfer); }
    }

    /// <summary>
    /// A file's image, for a shelf tile. Nothing is fetched until a page names the
    /// item; once decoded, the picture is kept for later requests.
    /// </summary>
    public static async Task<BitmapImage?> ThumbnailAsync(LibraryItem item)
    {
        if (string.IsNullOrEmpty(item.ThumbPath)) return null;
        // A cache hit returns at once; two callers that both miss may each fetch, and the later
        // one overwrites the entry.
        lock (gate) if (thumbnails.TryGetValue(item.Id, out var cached)) return cached;
        try
        {
            var bytes = await Transfer.DataAsync("media", item.ThumbPath!);
            // Decoding at 320 pixels wide keeps each cached tile small.
            var bitmap = new BitmapImage { DecodePixelWidth = 320 };
            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(bytes.AsBuffer());
            // The stream is rewound after writing, or the decoder would start reading at its end.
            stream.Seek(0);
            await bitmap.SetSourceAsync(stream);
            lock (gate)
            {
                // Past 400 entries the whole cache is dropped instead of evicting one by one,
                // which bounds memory.
                if (thumbnails.Count > 400) thumbnails.Clear();
                thumbnails[item.Id] = bitmap;
            }
            return bitmap;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { return null; }
    }
}
