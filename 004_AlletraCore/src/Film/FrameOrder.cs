namespace Alletra.Core.Film;

/// Hands out frames in index order: a frame that arrives early waits
/// until every frame before it has arrived, then all ready frames are
/// released together.
public sealed class FrameOrder<T>
{
    int next;
    readonly Dictionary<int, T> waiting = new();

    /// The frame indexes a page delivers: its every-pages-th one from
    /// `page`, in ascending order (page = 0..pages-1), so the page sets
    /// partition 0..frameCount-1 (no gap, no overlap).
    public static IEnumerable<int> Indexes(int page, int pages, int frameCount)
    {
        // Example: page 1 of 3 over 8 frames gives 1, 4, 7. If pages is 0 or less, the step never
        // advances and the loop never ends.
        for (var i = page; i < frameCount; i += pages) yield return i;
    }

    /// Dense sessions split across up to four pages
    /// (frameCount >= 90); short ones keep a single stream.
    public static int Pages(int frameCount, int maxPages)
        => frameCount >= 90 ? Math.Clamp(maxPages, 1, 4) : 1;

    public List<(int Index, T Frame)> Add(int index, T frame)
    {
        // A repeat index overwrites the waiting frame; an index below Next is stored but never
        // released.
        waiting[index] = frame;
        var ready = new List<(int, T)>();
        // Releases the contiguous run starting at Next. Example: with Next at 2, after frames 3
        // and 4 have arrived, adding 2 releases 2, 3 and 4, and Next becomes 5.
        while (waiting.Remove(next, out var f))
        {
            ready.Add((next, f));
            next++;
        }
        return ready;
    }

    public int Next => next;
    public int Waiting => waiting.Count;
}

/// A scaled copy of a finished drawing, and the aspect it was scaled
/// to keep.
public sealed record PictureThumb(byte[] Pixels, double Aspect);
