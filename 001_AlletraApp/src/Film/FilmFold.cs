/*
 * Scores motion per scene by sampling a rendered film every tenth of a second, and derives render
 * quality settings. Run shrinks each frame to a 160x90 gray image and pairs it with the previous
 * one through MotionQa.Moving. It then groups those timed scores by scene and passes them, with
 * the film.js text, to MotionQa.CutFacts. FilmQuality maps the director flags to scale, frame
 * rate, blur samples and bit rate.
 */
using Alletra.Core.Film;
using Alletra.App.Render.Motion;

namespace Alletra.App.Film;

internal static class MotionQA
{
    public static bool On => DirectorFlags.ShowcaseMotionQA;

    public static async Task<Alletra.Core.Film.MotionQa.Report?> Run(string dir, CancellationToken cancel = default)
    {
        // Declared outside the try so the finally block disposes the renderer even when a later
        // step throws.
        MotionRenderer? m = null;
        try
        {
            var film = await FilmChecks.Open(dir, cancel);
            m = film;
            var dur = await film.DurationAsync(cancel);
            if (dur <= 0) return null;
            var scenes = await FilmChecks.Scenes(film, cancel);
            // Scenes whose id starts with "skip-" get no entry, though their frames are still
            // sampled.
            var gated = scenes.Where(s => !s.Id.StartsWith("skip-", StringComparison.Ordinal)).ToList();
            var samples = new List<(double, double)>();
            byte[]? prev = null;
            for (var t = 0d; t < dur - 0.02; t += 0.1)
            {
                cancel.ThrowIfCancellationRequested();
                try
                {
                    // A frame that times out or fails is skipped and leaves prev unchanged, so the
                    // next score spans the gap.
                    var px = await film.FramePixelsAsync(t, cancel, true);
                    var gray = FilmFrames.Gray(px, film.OutWidth, film.OutHeight, 160, 90);
                    if (prev is not null) samples.Add((t, MotionQa.Moving(prev, gray)));
                    prev = gray;
                }
                catch (Exception e) when (e is TimeoutException or InvalidOperationException) { }
            }
            var motions = gated.Select(s => MotionQa.Scene(s.Id, s.Start, s.Dur, s.Transition, samples)).ToList();
            var (moves, stale, warns) = MotionQa.CutFacts(motions, ReadFilm(dir));
            return new Alletra.Core.Film.MotionQa.Report(motions, moves, stale, warns);
        }
        catch (Exception e) when (e is InvalidOperationException or TimeoutException) { return null; }
        finally { m?.Dispose(); }
    }

    public static string ReadFilm(string dir)
    {
        try { return File.ReadAllText(Path.Combine(dir, "film.js")); }
        catch (IOException) { return ""; }
    }
}

internal sealed record FilmQuality(double Scale, int Fps, int BlurSamples, int MaxBlurSamples, bool Optics, bool Hevc)
{
    public static readonly FilmQuality Classic = new(1, 30, 3, 16, false, false);
    public static readonly FilmQuality Studio = new(2, 60, 4, 32, true, true);
    public static readonly FilmQuality Fast = new(1, 60, 3, 16, true, true);
    /// <summary>
    /// HQ with Master4K gives Studio, HQ alone gives Fast, otherwise Classic, each with Optics
    /// cleared.
    /// </summary>
    public static FilmQuality Current => (DirectorFlags.ShowcaseHQ ? DirectorFlags.ShowcaseMaster4K ? Studio : Fast : Classic) with { Optics = false };
    public static FilmQuality Master => Studio with { Optics = false };

    public (int W, int H) Pixels(int w, int h) => ((int)Math.Round(w * Scale), (int)Math.Round(h * Scale));

    public int BitRate(int w, int h)
    {
        // 1920x1080 at 30 fps gives 0.125, so HEVC's 8.75 Mbps rises to the 12 Mbps floor and the
        // other codec to 20 Mbps.
        var pixRate = (double)w * h / (3840.0 * 2160.0) * Fps / 60.0;
        return (int)Math.Min(int.MaxValue, Hevc ? Math.Max(12_000_000, 70_000_000 * pixRate) : Math.Max(20_000_000, 40_000_000 * pixRate));
    }

    /// <summary>
    /// Studio at speed 3000 gives ceil(3000*2*0.5/60/6)=9, inside [4,32]; Min runs last, so a cap
    /// below BlurSamples wins.
    /// </summary>
    public int Samples(double speed, int? cap = null, double spacing = 6.0)
        => Math.Min(cap ?? MaxBlurSamples,
            Math.Max(BlurSamples, (int)Math.Ceiling(speed * Scale * 0.5 / Fps / spacing)));
}
