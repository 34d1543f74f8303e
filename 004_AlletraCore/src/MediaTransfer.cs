using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Alletra.Core;

/// <summary>
/// Moves cloud folder bytes to and from the media server as they are, without decrypting them. Small
/// objects go to <c>{area}/{path}</c> in one request and come back on the same URL. Anything bigger
/// than <see cref="SingleLimit"/> goes up in parts, and every part's ETag is kept against the path so
/// an interrupted upload carries on from the last part the server holds. A request that fails for want
/// of a connection is waited out rather than given up on.
/// </summary>
public sealed class MediaTransfer
{
    public const int PartSize = 8 * 1024 * 1024;

    public const int SingleLimit = 16 * 1024 * 1024;

    private readonly HttpClient http;
    private readonly Func<Uri> mediaUrl;
    private readonly Func<CancellationToken, Task<string>> token;
    private readonly IPendingUploads pending;

    /// <summary>
    /// Raised when the server answers with 507, before the request fails. It carries the folder taken
    /// from the address, where there is one.
    /// </summary>
    public event Action<Guid?>? StorageFull;

    /// <summary>How a request waits before trying again, given how often it has already been tried.</summary>
    public Func<int, TimeSpan> RetryPause { get; set; } = n => TimeSpan.FromSeconds(n * (double)n);

    /// <summary>How many times a failing request is tried again before it is given up on.</summary>
    public int Retries { get; set; } = 4;

    /// <summary>How long an answer is waited for before the attempt is written off as a connection that
    /// has gone quiet. <see cref="SendAsync"/> does the waiting, and a streamed download also gives each
    /// read of its body this long.</summary>
    public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(120);

    /// <summary>The pause between tries while there is no connection, which is not the same as a
    /// request going wrong.</summary>
    public TimeSpan NetworkPause { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>How long, in all, to go on waiting for the connection to come back before the request
    /// fails.</summary>
    public TimeSpan NetworkPatience { get; set; } = TimeSpan.FromMinutes(10);

    public MediaTransfer(HttpClient http, Func<Uri> mediaUrl, Func<CancellationToken, Task<string>> token,
        IPendingUploads pending)
    {
        this.http = http;
        this.mediaUrl = mediaUrl;
        this.token = token;
        this.pending = pending;

        // Each request carries its own timeout, because the limit has to cover the 2GB body, not just the wait for the first byte.
        if (http.Timeout != Timeout.InfiniteTimeSpan)
        {
            // The client passed in is changed here, and the change applies to every other user of
            // that same HttpClient.
            http.Timeout = Timeout.InfiniteTimeSpan;
        }
    }

    /// <summary>
    /// The lower-case hex SHA-256 of a file's bytes, read a block at a time rather than all at once.
    /// </summary>
    public static string Sha256Of(string path, CancellationToken cancel = default)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[4 * 1024 * 1024];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            cancel.ThrowIfCancellationRequested();
            hash.AppendData(buffer, 0, read);
        }

        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    private Uri UrlFor(string area, string path, string? query = null)
    {
        var baseUrl = mediaUrl().ToString().TrimEnd('/');
        // Each segment is escaped separately so the slashes in path stay separators and everything
        // else is encoded. An empty segment, such as from a doubled slash, stays empty.
        var escaped = string.Join("/", (area + "/" + path).Split('/').Select(Uri.EscapeDataString));
        return new Uri(baseUrl + "/" + escaped + (query == null ? "" : "?" + query));
    }

    public async Task UploadAsync(string file, string area, string path,
        string contentType = "application/octet-stream", Action<long>? progress = null,
        CancellationToken cancel = default)
    {
        var info = new FileInfo(file);
        var size = info.Length;
        var url = UrlFor(area, path);

        // A file of exactly SingleLimit bytes still goes in one request. Only larger files use
        // parts.
        if (size <= SingleLimit)
        {
            // The length is given so the server can say no before the bytes go, and the body is
            // streamed off the file rather than buffered.
            await ResilientAsync(async () =>
            {
                using var put = await RequestAsync(HttpMethod.Put, url, cancel);
                put.Content = new StreamContent(new FileStream(file, FileMode.Open, FileAccess.Read,
                    FileShare.Read, 64 * 1024));
                put.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
                put.Content.Headers.ContentLength = size;
                using var response = await SendAsync(put, cancel);
                return await CheckAsync(response, "Upload", url, cancel);
            }, cancel);

            // Progress is reported once, at the end, for a single-request upload.
            progress?.Invoke(size);
            return;
        }

        // Anything bigger is cut into eight-megabyte parts, each one its own request. The upload stays
        // resumable: each part's ETag is kept against this path, so a later attempt on the same,
        // unchanged file finishes the parts rather than starting at the front.
        var modified = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeSeconds();
        var resumeKey = area + "/" + path;
        var resumed = pending.Get(resumeKey);
        // A saved upload is used only if the file has the same length and a last-write time within
        // a second of the one recorded. Otherwise the parts on the server belong to other bytes
        // and a new upload is opened.
        var resume = resumed != null && resumed.Size == size && Math.Abs(resumed.Modified - modified) < 1;

        PendingUpload upload;
        if (!resume)
        {
            // Where the file already exists in full the server says so, and there is nothing left
            // to send.
            var opening = await ResilientAsync(async () =>
            {
                using var start = await RequestAsync(HttpMethod.Post, UrlFor(area, path, "uploads"), cancel);
                start.Content = new ByteArrayContent(Array.Empty<byte>());
                start.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
                start.Headers.Add("X-Alletra-Size", size.ToString());
                using var response = await SendAsync(start, cancel);
                return JsonNode.Parse(await CheckAsync(response, "Upload", url, cancel))
                    as JsonObject ?? new JsonObject();
            }, cancel);

            // Only a JSON true for "exists" counts. A missing or non-boolean value falls through
            // to needing an uploadId.
            if (opening["exists"] is JsonValue done && done.TryGetValue<bool>(out var exists) && exists)
            {
                progress?.Invoke(size);
                return;
            }

            var uploadId = opening["uploadId"]?.GetValue<string>();
            if (string.IsNullOrEmpty(uploadId))
            {
                throw new CloudException("The media server didn't start the upload", 0, null);
            }

            upload = new PendingUpload
            {
                UploadId = uploadId,
                Size = size,
                Modified = modified,
                Parts = new List<UploadedPart>()
            };
        }
        else
        {
            upload = resumed!;
        }

        try
        {
            await using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
            // Every part but the last is exactly PartSize, so the number of parts held gives the
            // byte offset to carry on from. With three parts held, the next read starts at 3 × 8
            // MiB = 25,165,824 and goes up as part 4.
            var offset = (long)upload.Parts.Count * PartSize;
            var partNumber = upload.Parts.Count + 1;
            progress?.Invoke(offset);

            var buffer = new byte[PartSize];

            while (offset < size)
            {
                cancel.ThrowIfCancellationRequested();
                stream.Position = offset;

                // A part goes up from memory rather than streamed off the file, so a failed try can send
                // the same bytes again. Reads go on until the part is full or the file ends.
                var count = 0;
                while (count < buffer.Length && offset + count < size)
                {
                    var read = await stream.ReadAsync(buffer.AsMemory(count,
                        (int)Math.Min(buffer.Length - count, size - offset - count)), cancel);
                    if (read == 0)
                    {
                        break;
                    }

                    count += read;
                }

                // A part that fails is tried again under the same part number.
                var partNumberLocal = partNumber;
                var partUrl = UrlFor(area, path,
                    $"uploadId={Uri.EscapeDataString(upload.UploadId)}&partNumber={partNumberLocal}");

                var part = await ResilientAsync(async () =>
                {
                    using var put = await RequestAsync(HttpMethod.Put, partUrl, cancel);
                    // The buffer is reused for every part, so it has to hold only this part's
                    // bytes until the request has succeeded. The parts are sent one after another,
                    // never in parallel.
                    put.Content = new ByteArrayContent(buffer, 0, count);
                    using var response = await SendAsync(put, cancel);

                    var acknowledged = JsonNode.Parse(await CheckAsync(response, "Upload", url, cancel))
                        as JsonObject;
                    return new UploadedPart
                    {
                        PartNumber = acknowledged?["partNumber"]?.GetValue<int>() ?? partNumberLocal,
                        Etag = acknowledged?["etag"]?.GetValue<string>() ?? ""
                    };
                }, cancel);

                upload.Parts.Add(part);
                // The record is saved after every part, so an interruption loses at most the part
                // that was in flight.
                pending.Set(resumeKey, upload);

                offset += count;
                partNumber++;
                progress?.Invoke(offset);
            }

            // Nothing exists at the path until the server assembles the parts, so this is what makes the
            // object.
            await ResilientAsync(async () =>
            {
                using var finish = await RequestAsync(HttpMethod.Post,
                    UrlFor(area, path, "uploadId=" + Uri.EscapeDataString(upload.UploadId)), cancel);
                finish.Content = new StringContent(new JsonObject
                {
                    ["parts"] = new JsonArray(upload.Parts
                        .Select(p => (JsonNode)new JsonObject { ["partNumber"] = p.PartNumber, ["etag"] = p.Etag })
                        .ToArray())
                }.ToJsonString(), Encoding.UTF8, "application/json");
                using var response = await SendAsync(finish, cancel);
                return await CheckAsync(response, "Upload", url, cancel);
            }, cancel);

            pending.Set(resumeKey, null);
        }
        catch (Exception e) when (!MediaTransfer.IsConnectionProblem(e) && e is not OperationCanceledException)
        {
            pending.Set(resumeKey, null);

            // A resumed upload that fails is started over from the first part, once.
            if (resume && e is not StorageFullException)
            {
                // This upload's record was cleared just above, so the retry opens a fresh upload.
                // It cannot recurse again, because resume is false on that path.
                await UploadAsync(file, area, path, contentType, progress, cancel);
                return;
            }

            // Only an upload that really failed is abandoned on the server; a network problem leaves it
            // waiting so a later attempt can carry on from it.
            try
            {
                using var abort = await RequestAsync(HttpMethod.Delete,
                    UrlFor(area, path, "uploadId=" + Uri.EscapeDataString(upload.UploadId)), CancellationToken.None);
                using var response = await SendAsync(abort, CancellationToken.None);
            }
            catch (Exception)
            {
                // The abort is best effort.
            }

            // The original exception is rethrown whether or not the abort succeeded.
            throw;
        }
    }

    public async Task UploadAsync(byte[] data, string area, string path, string contentType,
        CancellationToken cancel = default)
    {
        var url = UrlFor(area, path);
        await ResilientAsync(async () =>
        {
            using var put = await RequestAsync(HttpMethod.Put, url, cancel);
            put.Content = new ByteArrayContent(data);
            put.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            using var response = await SendAsync(put, cancel);
            return await CheckAsync(response, "Upload", url, cancel);
        }, cancel);
    }

    public async Task<byte[]> DataAsync(string area, string path, CancellationToken cancel = default)
    {
        var url = UrlFor(area, path);
        return await ResilientAsync(async () =>
        {
            using var get = await RequestAsync(HttpMethod.Get, url, cancel);
            using var response = await SendAsync(get, cancel);
            return await CheckBytesAsync(response, "Download", url, cancel);
        }, cancel);
    }

    /// <summary>
    /// Downloaded into a partial file first and only moved over the real one once it arrives whole, so
    /// an unfinished download never replaces a copy that's still on the disk.
    /// </summary>
    public async Task DownloadAsync(string area, string path, string destination,
        Action<double>? progress = null, CancellationToken cancel = default)
    {
        var url = UrlFor(area, path);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        var partial = destination + ".part";

        try
        {
            // Each try carries on from the length already in the partial file.
            await ResilientAsync(async () =>
            {
                // The length is read again on every try, because an earlier try may have added
                // bytes before it failed.
                var received = File.Exists(partial) ? new FileInfo(partial).Length : 0L;

                using var get = await RequestAsync(HttpMethod.Get, url, cancel);
                if (received > 0)
                {
                    get.Headers.Range = new RangeHeaderValue(received, null);
                }

                using var response =
                    await SendAsync(get, cancel, HttpCompletionOption.ResponseHeadersRead);

                if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    // There are more bytes on disk than the file has, so the file changed since this
                    // began; the partial file goes and the retry starts over.
                    File.Delete(partial);
                    // IOException without a socket inner exception is not a connection problem. It
                    // counts as one retry, and the next try starts at 0 because the file is gone.
                    throw new IOException("The partial download was out of date.");
                }

                if (response.StatusCode != System.Net.HttpStatusCode.OK &&
                    response.StatusCode != System.Net.HttpStatusCode.PartialContent)
                {
                    // CheckAsync throws for any status outside 2xx. The throw below is reached
                    // only for a 2xx other than 200 or 206.
                    await CheckAsync(response, "Download", url, cancel);
                    throw new CloudException($"Download failed ({(int)response.StatusCode}) for {path}",
                        (int)response.StatusCode, null);
                }

                // A 200 to an attempt at resuming is the whole file, and carrying on as though it were
                // partial would append a whole file to what was already there.
                var resuming = response.StatusCode == System.Net.HttpStatusCode.PartialContent && received > 0;
                if (!resuming)
                {
                    // Resetting this sends the body to a fresh file through FileMode.Create and
                    // restarts the progress count from zero.
                    received = 0;
                }

                // On a 206 the total comes from Content-Range. Otherwise it is the body length
                // plus what is already held. Example: 40 MB on disk and a Content-Length of 60 MB
                // give an expected 100 MB. With neither header the total is unknown, so progress
                // is not reported and the length check below is skipped.
                var expectedTotal = response.Content.Headers.ContentRange?.Length
                    ?? (response.Content.Headers.ContentLength is { } remaining ? remaining + received : null);

                await using var source = await response.Content.ReadAsStreamAsync(cancel);
                await using var target = new FileStream(partial,
                    resuming ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024);

                var buffer = new byte[256 * 1024];
                long total = received;
                int read;
                // Each read of the body is given RequestTimeout, so a connection that goes quiet
                // partway counts as a lost connection rather than waiting forever.
                using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                try
                {
                    idle.CancelAfter(RequestTimeout);
                    while ((read = await source.ReadAsync(buffer, idle.Token)) > 0)
                    {
                        await target.WriteAsync(buffer.AsMemory(0, read), cancel);
                        total += read;

                        // Progress is relative to the whole file, counting what was already on disk.
                        if (expectedTotal is > 0)
                        {
                            progress?.Invoke(Math.Min(1, total / (double)expectedTotal.Value));
                        }

                        idle.CancelAfter(RequestTimeout);
                    }
                }
                catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
                {
                    throw new TimeoutException("The media server took too long to send the file.");
                }

                // A clean end before the whole file arrived is a short download, so the length has to be
                // checked here.
                if (expectedTotal is { } expected && total < expected)
                {
                    // With no status code this counts as a connection problem. The retry resumes
                    // from the bytes already written instead of deleting them.
                    throw new HttpRequestException("The connection closed before the file was complete.");
                }

                return true;
            }, cancel);

            // The move replaces an existing destination, and it happens only after the whole file
            // has arrived.
            File.Move(partial, destination, true);
            progress?.Invoke(1);
        }
        catch (Exception e) when (e is not OperationCanceledException && !IsConnectionProblem(e))
        {
            // A download that goes wrong isn't resumed whatever the cause - only losing the connection
            // is, since there nothing about the file has gone wrong, just the path it came down.
            try { File.Delete(partial); } catch (IOException) { }
            throw;
        }
    }

    private async Task<HttpRequestMessage> RequestAsync(HttpMethod method, Uri url, CancellationToken cancel)
    {
        var request = new HttpRequestMessage(method, url);
        // A token is fetched for every request, including each retry, so a token that has expired
        // between tries is replaced.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await token(cancel).ConfigureAwait(false));
        return request;
    }

    /// <summary>
    /// One answer waited for no longer than <see cref="RequestTimeout"/>. Running out of time there is
    /// reported as a <see cref="TimeoutException"/>, which counts as a lost connection; cancellation by
    /// the caller stays a cancellation.
    ///
    /// <paramref name="option"/> is for a body that's too large to read whole - a download into a
    /// file - where the body is read as it goes down rather than all at once.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel,
        HttpCompletionOption option = HttpCompletionOption.ResponseContentRead)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // The timer covers only what http.SendAsync waits for. With ResponseContentRead that
        // includes the whole body. With ResponseHeadersRead it covers only the headers, and the
        // streamed body afterwards is timed by the code that reads it.
        limit.CancelAfter(RequestTimeout);

        try
        {
            return await http.SendAsync(request, option, limit.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            throw new TimeoutException("The media server took too long to answer.");
        }
    }

    private async Task<string> CheckAsync(HttpResponseMessage response, string what, Uri url,
        CancellationToken cancel)
    {
        return Encoding.UTF8.GetString(await CheckBytesAsync(response, what, url, cancel));
    }

    private async Task<byte[]> CheckBytesAsync(HttpResponseMessage response, string what, Uri url,
        CancellationToken cancel)
    {
        // Disposing here closes the response on every path, including the throws below.
        using (response)
        {
            var bytes = await response.Content.ReadAsByteArrayAsync(cancel).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            if (status is >= 200 and < 300)
            {
                return bytes;
            }

            // Over the quota is its own answer rather than a general failure. The url is
            // {mediaUrl}/{area}/{folder}/{path}, so the folder this concerns is in it.
            if (status == 507)
            {
                var segments = url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
                // The second segment of the path is taken as the folder. If it is missing or not a
                // GUID, the event and the exception carry null.
                var folderId = segments.Length > 1 && Guid.TryParse(segments[1], out var folder) ? folder : (Guid?)null;

                // The event fires before the throw, so listeners hear of the full store even when
                // the caller catches the exception.
                StorageFull?.Invoke(folderId);
                throw new StorageFullException(folderId);
            }

            string? message = null;
            try
            {
                // An error body that is empty, not JSON, or has a non-string "error" falls back to
                // the generic message with the status.
                message = JsonNode.Parse(bytes) is JsonObject body ? body["error"]?.GetValue<string>() : null;
            }
            catch (Exception e) when (e is System.Text.Json.JsonException or InvalidOperationException)
            {
                // The status alone explains the failure.
            }

            throw new CloudException(message ?? $"{what} failed ({status})", status, null);
        }
    }

    /// <summary>
    /// Whether an exception is the connection itself rather than the thing this request was for.
    /// Anything carrying a status is the server answering no, and that's a real failure.
    /// </summary>
    public static bool IsConnectionProblem(Exception e) => e is TimeoutException or HttpRequestException
        { StatusCode: null } or System.Net.Sockets.SocketException
        or IOException { InnerException: System.Net.Sockets.SocketException or HttpRequestException };

    /// <summary>
    /// Runs one request until it succeeds. A lost connection is waited out for up to
    /// <see cref="NetworkPatience"/>; any other failure is tried again up to <see cref="Retries"/> times,
    /// except a 4xx answer, a full store and cancellation, which fail straight away.
    /// </summary>
    private async Task<T> ResilientAsync<T>(Func<Task<T>> op, CancellationToken cancel)
    {
        var attempt = 0;
        var waited = TimeSpan.Zero;

        while (true)
        {
            try
            {
                return await op().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // A cancelled Task.Delay also ends up here on the next pass, so a cancel during a
                // pause ends the loop.
                if (e is OperationCanceledException || cancel.IsCancellationRequested
                    || e is StorageFullException)
                {
                    throw;
                }

                // A status in the 4xx range is the server saying no, which no amount of retrying will
                // change.
                if (e is CloudException { Status: >= 400 and < 500 })
                {
                    throw;
                }

                if (IsConnectionProblem(e))
                {
                    // Waiting time is counted in whole pauses, not measured. With the defaults the
                    // limit is 10 min / 5 s = 120 pauses, so a request can be tried about 121
                    // times before the connection failure is rethrown.
                    if (waited >= NetworkPatience)
                    {
                        throw;
                    }

                    await Task.Delay(NetworkPause, cancel).ConfigureAwait(false);
                    // Connection waits and retry attempts are counted separately. Waiting for the
                    // network never uses up Retries.
                    waited += NetworkPause;
                }
                else if (++attempt <= Retries)
                {
                    // With the default RetryPause of n² seconds, the four retries wait 1, 4, 9 and
                    // 16 s, 30 s in all, before the fifth failure is rethrown.
                    await Task.Delay(RetryPause(attempt), cancel).ConfigureAwait(false);
                }
                else
                {
                    throw;
                }
            }
        }
    }
}
