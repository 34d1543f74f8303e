using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace Alletra.App.Transcription;

internal sealed class TranscriptionException(string message) : Exception(message);

/// <summary>
/// Downloading Whisper models from inside the product, optionally from a mirror.
/// </summary>
internal static class SpeechModels
{
    /// <summary>Fires as a download starts, finishes or advances, so a page can repaint.</summary>
    public static event Action? Changed;

    /// <summary>How far along a download of the model is, 0 to 1, or none when it isn't being downloaded.</summary>
    public static double? Progress(SpeechModel model) => downloading.TryGetValue(model.Id, out var share) ? share : null;

    public static void Cancel(SpeechModel model)
    {
        // Does nothing unless a download is running. Cancelling makes DownloadAsync delete the
        // .part file and throw.
        if (sources.TryGetValue(model.Id, out var source)) source.Cancel();
    }

    /// <summary>The address a model is actually fetched from: the ALLETRA_MODEL_BASE mirror when
    /// it is set, otherwise the model's own address.</summary>
    private static string SourceOf(SpeechModel model)
    {
        var local = Environment.GetEnvironmentVariable("ALLETRA_MODEL_BASE");
        return local is { Length: > 0 } ? local.TrimEnd('/') + "/" + model.File : model.Url;
    }

    /// <summary>
    /// Downloads a Whisper model into the models folder, reporting progress as it goes.
    /// </summary>
    public static async Task DownloadAsync(SpeechModel model, CancellationToken cancel = default)
    {
        if (model.IsInstalled) return;
        if (downloading.ContainsKey(model.Id))
        {
            // Another caller is already fetching it: share that download rather than
            // racing it and losing the file to a collision.
            while (downloading.ContainsKey(model.Id)) await Task.Delay(250, cancel);
            // If the shared download failed or was cancelled, the waiter gets a cancellation, not
            // the original error.
            if (!model.IsInstalled) throw new OperationCanceledException();
            return;
        }
        // Set before the first await, so a later caller finds the entry and waits instead of
        // starting a second download.
        downloading[model.Id] = 0;
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        sources[model.Id] = stop;
        // From here on, every wait also stops on Cancel(model). The timeout filters check this
        // token to tell a user's cancel from a timeout.
        cancel = stop.Token;
        Changed?.Invoke();
        // Writing to .part keeps a partial file away from FilePath, where IsInstalled would accept
        // it past 90%.
        var tmp = model.FilePath + ".part";
        try
        {
            Directory.CreateDirectory(SpeechModel.Folder);
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(SpeechModel.Folder))!);
                // A 200 MB margin, e.g. 574_041_195 + 209_715_200 = 783_756_395 bytes free needed
                // for turbo.
                if (drive.AvailableFreeSpace < model.Bytes + 200 * 1024 * 1024)
                    throw new IOException($"There isn't enough free space for {model.Title} ({model.Bytes / 1_000_000} MB). Free some space and try again.");
            }
            catch (ArgumentException) { /* Unusual folder: let the download find out. */ }
            // Connect on a deadline: an unplugged cable or a silent firewall leaves the connection
            // hanging for a long time before it gives up, which looked like the product freezing.
            using var firstByte = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            firstByte.CancelAfter(TimeSpan.FromSeconds(30));
            HttpResponseMessage response;
            // ResponseHeadersRead makes the 30-second deadline cover only connecting and headers,
            // not the body.
            try { response = await http.GetAsync(SourceOf(model), HttpCompletionOption.ResponseHeadersRead, firstByte.Token); }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
            { throw new TimeoutException("The download server didn't answer. Check the connection and try again."); }
            using (response)
            {
                response.EnsureSuccessStatusCode();
                var expected = response.Content.Headers.ContentLength;
                // Without Content-Length, progress is measured against the catalog size.
                long total = expected ?? model.Bytes, done = 0;
                // 1 MB and idle-bound reads: a stalled connection cancels rather
                // than waiting forever, and the .part file is discarded.
                await using (var source = await response.Content.ReadAsStreamAsync(cancel))
                await using (var target = File.Create(tmp))
                {
                    var buffer = new byte[1024 * 1024];
                    long lastReport = Environment.TickCount64;
                    while (true)
                    {
                        // A new 60-second timer for each read limits idle time, not the whole
                        // transfer.
                        using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                        stall.CancelAfter(TimeSpan.FromSeconds(60));
                        int n;
                        try { n = await source.ReadAsync(buffer, stall.Token); }
                        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
                        { throw new TimeoutException("The download stopped. Check the connection and try again."); }
                        if (n == 0) break;
                        await target.WriteAsync(buffer.AsMemory(0, n), cancel);
                        done += n;
                        // Repaints at most every 150 ms or so. The last chunk isn't reported; the
                        // finally block clears progress instead.
                        if (Environment.TickCount64 - lastReport > 150)
                        {
                            lastReport = Environment.TickCount64;
                            downloading[model.Id] = (double)done / total;
                            Changed?.Invoke();
                        }
                    }
                }
                // With a stated length, the byte count must match it exactly. Every download must
                // also reach the same 90% floor as IsInstalled.
                if ((expected is long stated && done != stated) || done < model.Bytes * 9 / 10)
                    throw new IOException("The download ended early. Try again.");
                // Runs only after both streams are closed and the size is checked. Overwrite
                // replaces a short file that IsInstalled rejected.
                File.Move(tmp, model.FilePath, overwrite: true);
            }
        }
        catch (Exception caught) when (caught is HttpRequestException or HttpIOException or SocketException)
        {
            // Plain words for the ordinary cases, instead of the runtime's own message.
            try { File.Delete(tmp); } catch (IOException) { }
            // Only failed status responses carry a code. Connection failures leave it null and get
            // the interrupted message.
            var status = (caught as HttpRequestException)?.StatusCode;
            var message = status is HttpStatusCode code
                ? $"{model.Title} couldn't be downloaded right now (the server said {(int)code}). Try again later."
                : "The download of " + model.Title + " was interrupted. Check the connection and try again.";
            throw new IOException(message, caught);
        }
        catch
        {
            try { File.Delete(tmp); } catch (IOException) { /* already gone */ }
            throw;
        }
        finally
        {
            // Runs on success and failure alike, which releases any callers waiting in the loop
            // above.
            downloading.Remove(model.Id);
            sources.Remove(model.Id);
            Changed?.Invoke();
        }
    }

    // No overall timeout: a model is hundreds of megabytes, and a slow connection must not be
    // cut off mid-download. A stall instead cancels through the copy loop, and the .part file
    // is removed.
    private static readonly HttpClient http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private static readonly Dictionary<string, double> downloading = [];
    private static readonly Dictionary<string, CancellationTokenSource> sources = [];
}
