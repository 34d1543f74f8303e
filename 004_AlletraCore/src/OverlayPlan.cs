/*
 * Turns a list of timed overlay clips into per-frame render plans, and encodes or decodes 8-bit
 * RGBA PNG images. Plan is the entry point for overlays. For each clip active at time t it calls
 * Box for the pixel rectangle, and EnterProgress and ExitProgress for linear 0–1 progress. Animate
 * turns that progress into eased alpha, offset, scale, blur or wipe values, while Loop and
 * TypedCharacters add per-layer motion and text reveal. Sizes and offsets are multiplied by u, the
 * smaller frame side, so layouts keep their proportions across aspect ratios. Png writes one
 * unfiltered zlib stream, and reads one back by joining IDAT chunks and undoing row filters 0–4.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Linq;

namespace Alletra.Core;

/// <summary>
/// One clip's state at one instant: its pixel box, the design unit, the combined opacity, the time
/// since clip start, the enter and exit transforms, the per-layer plans and the Ken Burns zoom
/// factor.
/// </summary>
public sealed record OverlayPlan(
    OverlayClip Clip,
    Rect Box,
    double Unit,
    double Opacity,
    double LocalTime,
    AnimTransform Enter,
    AnimTransform Exit,
    IReadOnlyList<LayerPlan> Layers,
    double KenBurns);

public static class OverlayGeometry
{
    public static Rect Box(OverlayClip clip, double W, double H, Rect screenFrame)
    {
        // Launch scenes always cover the whole frame, ahead of every other rule.
        if (clip.IsLaunchScene) return new(0, 0, W, H);
        // Full-bleed designs get the largest centered 16:9 box. For example, a 2000×1000 frame
        // gives h = 1125 > 1000, so h = 1000 and w ≈ 1777.8, centered at x ≈ 111.1.
        if (clip.Design?.FullBleed == true)
        {
            var w = W;
            var h = w * 9 / 16;
            if (h > H) { h = H; w = h * 16 / 9; }
            return new((W - w) / 2, (H - h) / 2, w, h);
        }
        // Clip sizes are fractions of the smaller frame side, so a 0.5 × 0.3 clip at scale 1 on
        // 1920×1080 is 540×324.
        var u = Math.Min(W, H);
        var bw = clip.Size.Width * u * clip.Scale;
        var bh = clip.Size.Height * u * clip.Scale;
        if (clip.Media is { } media)
        {
            // The height floor of 1 avoids dividing by zero for media with no natural height.
            var aspect = media.NaturalSize.Width / Math.Max(media.NaturalSize.Height, 1);
            switch (media.Placement)
            {
                case MediaPlacement.Fullscreen: return new(0, 0, W, H);
                case MediaPlacement.Screen: return new(screenFrame.X * W, screenFrame.Y * H, screenFrame.Width * W, screenFrame.Height * H);
                case MediaPlacement.Left:
                case MediaPlacement.Right:
                {
                    // The two panels share a margin m of 5% of u. The left panel spans m to W/2 −
                    // m/2 and the right panel spans W/2 + m/2 to W − m, leaving a gap of m between
                    // them.
                    var m = 0.05 * u;
                    var half = W / 2 - m * 1.5;
                    return new(media.Placement == MediaPlacement.Left ? m : W / 2 + m / 2, m, half, H - 2 * m);
                }
                case MediaPlacement.Pip:
                {
                    // Picture-in-picture sits in the top-right corner: its height is 34% of u and
                    // its width follows the media aspect.
                    var ph = 0.34 * u;
                    var pwp = ph * aspect;
                    var mp = 0.05 * u;
                    return new(W - pwp - mp, mp, pwp, ph);
                }
                // Any other placement keeps the clip width and takes its height from the media
                // aspect ratio.
                default: bh = bw / aspect; break;
            }
        }
        var mg = 0.03 * u;
        // The fit factor only shrinks the box, never enlarges it, so it stays inside a margin of
        // 3% of u on each side.
        var fit = Math.Min(1, Math.Min((W - 2 * mg) / Math.Max(bw, 1), (H - 2 * mg) / Math.Max(bh, 1)));
        bw *= fit; bh *= fit;
        // The center is clamped so the scaled box never crosses that margin.
        var cx = Math.Min(Math.Max(clip.Center.X * W, mg + bw / 2), W - mg - bw / 2);
        var cy = Math.Min(Math.Max(clip.Center.Y * H, mg + bh / 2), H - mg - bh / 2);
        return new(cx - bw / 2, cy - bh / 2, bw, bh);
    }

    /// <summary>
    /// Rises linearly from 0 at `delay` to 1 after AnimationDuration, which is floored at 0.05 to
    /// avoid dividing by zero. With a duration of 0.5 and a delay of 0.2, local 0.45 gives 0.5.
    /// </summary>
    public static double EnterProgress(OverlayClip clip, double local, double delay) =>
        Math.Min(1, Math.Max(0, (local - delay) / Math.Max(0.05, clip.AnimationDuration)));

    /// <summary>
    /// Stays at 1 until the last d seconds of the clip, then falls to 0 at the end. With an
    /// animation of 0.5 and a duration of 3, d = 0.4, so local 2.8 gives 0.5. Feeding this into
    /// Animate plays the enter motion in reverse.
    /// </summary>
    public static double ExitProgress(OverlayClip clip, double local)
    {
        var d = Math.Max(0.05, Math.Min(clip.AnimationDuration * 0.8, clip.Duration / 3.0));
        return Math.Min(1, Math.Max(0, (clip.Duration - local) / d));
    }

    /// <summary>
    /// Cubic ease-out: 0.5 maps to 0.875.
    /// </summary>
    public static double EaseOut(double x) => 1 - Math.Pow(1 - x, 3);

    static double EaseOutBack(double x)
    {
        const double c1 = 1.70158, c3 = c1 + 1;
        // Starts at 0 and ends at 1, overshooting above 1 on the way.
        return 1 + c3 * Math.Pow(x - 1, 3) + c1 * Math.Pow(x - 1, 2);
    }

    /// <summary>
    /// A damped oscillation from 0 that settles near 1.
    /// </summary>
    static double Bounce(double x) => 1 - Math.Exp(-6 * x) * Math.Cos(11 * x);

    public static AnimTransform Animate(OverlayAnimation kind, double raw, double s)
    {
        // Finished progress returns the identity at once, so fully entered or not-yet-exiting
        // clips get no transform.
        if (raw >= 1) return AnimTransform.Identity;
        var t = EaseOut(raw);
        var r = AnimTransform.Identity;
        switch (kind)
        {
            case OverlayAnimation.None: return r;
            case OverlayAnimation.Fade: r.Alpha = t; return r;
            case OverlayAnimation.Rise: r.Alpha = t; r.Dy = (1 - t) * 0.06 * s; return r;
            case OverlayAnimation.Drop: r.Alpha = t; r.Dy = -(1 - t) * 0.06 * s; return r;
            case OverlayAnimation.SlideLeft: r.Alpha = t; r.Dx = (1 - t) * 0.1 * s; return r;
            case OverlayAnimation.SlideRight: r.Alpha = t; r.Dx = -(1 - t) * 0.1 * s; return r;
            // Alpha is full by raw 0.4. Scale grows from 0.5 and briefly overshoots 1.
            case OverlayAnimation.Pop: r.Alpha = Math.Min(1, raw * 2.5); r.Scale = 0.5 + 0.5 * EaseOutBack(raw); return r;
            // The 0.01 floor keeps the scale positive, since Bounce starts at 0.
            case OverlayAnimation.Bounce: r.Alpha = Math.Min(1, raw * 3); r.Scale = Math.Max(0.01, Bounce(raw)); return r;
            case OverlayAnimation.Zoom: r.Alpha = t; r.Scale = 1.3 - 0.3 * t; return r;
            case OverlayAnimation.Blur: r.Alpha = t; r.BlurSigma = (1 - t) * 0.02 * s; return r;
            // Any kind not listed above becomes a wipe driven by the eased progress.
            default: r.Wipe = t; return r;
        }
    }

    public static LoopTransform Loop(LoopMotion motion, double t, double s)
    {
        switch (motion)
        {
            case LoopMotion.Pulse:
                // Each motion is periodic in t. Pulse scales ±3.5% at 1.1 cycles per unit, Float
                // moves ±0.8% of s at 0.5 cycles per unit, and Wiggle rotates ±0.07 radians at 1.4
                // cycles per unit.
                return LoopTransform.Identity with { Scale = 1 + 0.035 * Math.Sin(t * 2 * Math.PI * 1.1) };
            case LoopMotion.Float:
                return LoopTransform.Identity with { Dy = -Math.Sin(t * 2 * Math.PI * 0.5) * 0.008 * s };
            case LoopMotion.Wiggle:
                return LoopTransform.Identity with { RotationRadians = -Math.Sin(t * 2 * Math.PI * 1.4) * 0.07 };
            default: return LoopTransform.Identity;
        }
    }

    public static int TypedCharacters(DesignLayer layer, double local)
    {
        var total = layer.DisplayText.Length;
        // The reveal takes 0.045 per character of Text, but at least 0.4. For 20 characters that
        // is 0.9, so 0.45 after the delay gives p = 0.5.
        var p = Math.Min(1, Math.Max(0, (local - layer.Delay) / Math.Max(0.4, layer.Text.Length * 0.045)));
        // Ceiling shows the first character as soon as p is above zero.
        return (int)Math.Ceiling(total * p);
    }

    public static List<OverlayPlan> Plan(IReadOnlyList<OverlayClip> clips, double t, double W, double H, Rect screenFrame)
    {
        var plans = new List<OverlayPlan>();
        var u = Math.Min(W, H);
        foreach (var clip in clips)
        {
            // Clips are active on the half-open range [Start, End).
            if (t < clip.Start || t >= clip.End) continue;
            var local = t - clip.Start;
            var opacity = clip.Opacity;
            // A keyframed opacity, clamped to 0–1, multiplies the base opacity; if Keyframe.Value
            // gives null the opacity is left unchanged.
            if (Keyframe.Value(clip.OpacityKeys, local) is { } k) opacity *= Math.Max(0, Math.Min(1, k));
            var box = Box(clip, W, H, screenFrame);
            // Scenes that have a transition get an identity transform in place of their enter or
            // exit animation.
            var enter = clip.IsScene && clip.TransitionIn.HasValue ? AnimTransform.Identity : Animate(clip.Enter, EnterProgress(clip, local, 0), u);
            var exit = clip.IsScene && clip.TransitionOut.HasValue ? AnimTransform.Identity : Animate(clip.Exit, ExitProgress(clip, local), u);
            var layers = new List<LayerPlan>();
            var unit = 1.0;
            if (clip.Design is { } d)
            {
                // For the default placement this ratio equals u × Scale × the fit factor, so the
                // design shrinks along with the box. Full-bleed designs use the box height
                // instead.
                unit = d.FullBleed ? box.Height : u * clip.Scale * box.Width / Math.Max(1, clip.Size.Width * u * clip.Scale);
                // A value of 1 means no exit, so scenes with an outgoing transition keep their
                // layers fully shown.
                var isExiting = clip.IsScene && clip.TransitionOut.HasValue ? 1.0 : ExitProgress(clip, local);
                foreach (var layer in d.Layers)
                {
                    // Layer rectangles are fractions of the clip box.
                    var lr = new Rect(
                        box.X + layer.Rect.X * box.Width,
                        box.Y + layer.Rect.Y * box.Height,
                        layer.Rect.Width * box.Width,
                        layer.Rect.Height * box.Height);
                    var lanim = layer.Animation ?? clip.Enter;
                    var lp = EnterProgress(clip, local, layer.Delay);
                    // Layers wait hidden until their own delay, unless they have no animation.
                    if (lp <= 0 && lanim != OverlayAnimation.None) continue;
                    // Typewriter only sets a character count, and only for text layers; its
                    // transform stays the identity.
                    int? typed = lanim == OverlayAnimation.Typewriter && layer.IsText ? TypedCharacters(layer, local) : null;
                    var t2 = lanim == OverlayAnimation.Typewriter ? AnimTransform.Identity : Animate(lanim, lp, u);
                    // Full-bleed backdrops only fade out, and skip the clip's exit motion.
                    var layerExit = d.FullBleed && layer.Kind == LayerKind.Backdrop
                        ? AnimTransform.Identity with { Alpha = Math.Min(1, isExiting) }
                        : Animate(clip.Exit, isExiting, u);
                    layers.Add(new(layer, lr, t2, layerExit, Loop(layer.Loop, local, u), lp, isExiting, typed));
                }
            }
            // Media zoom grows linearly from 1 to 1.08 across the clip. The 0.1 floor on duration
            // guards against dividing by zero.
            var kb = clip.Media is { KenBurns: true } ? 1 + 0.08 * local / Math.Max(clip.Duration, 0.1) : 1.0;
            plans.Add(new(clip, box, unit, opacity, local, enter, exit, layers, kb));
        }
        return plans;
    }
}

public static partial class Png
{
    static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];
    /// <summary>
    /// The standard reflected CRC-32 lookup table that PNG chunk checksums use.
    /// </summary>
    static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ c >> 1 : c >> 1;
        return c;
    }).ToArray();

    /// <summary>
    /// `rgba` must hold width × height × 4 bytes in row order.
    /// </summary>
    public static byte[] Encode(ReadOnlySpan<byte> rgba, int width, int height)
    {
        using var output = new MemoryStream();
        output.Write(Signature);
        Span<byte> header = stackalloc byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header[4..], height);
        // Bit depth 8, color type 6 (RGBA).
        header[8] = 8; header[9] = 6;
        WriteChunk(output, "IHDR", header);
        using var compressed = new MemoryStream();
        // The stream is left open so `compressed` can still be read. Disposing it first flushes
        // the final deflate block, which must happen before ToArray.
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true))
        {
            var stride = width * 4;
            for (var y = 0; y < height; y++)
            {
                // Each row starts with filter byte 0, meaning the row is stored as is.
                zlib.WriteByte(0);
                zlib.Write(rgba.Slice(y * stride, stride));
            }
        }
        WriteChunk(output, "IDAT", compressed.ToArray());
        WriteChunk(output, "IEND", []);
        return output.ToArray();
    }

    /// <summary>Length, type, data, then the CRC-32 of type and data, all big-endian.</summary>
    static void WriteChunk(Stream output, string type, ReadOnlySpan<byte> data)
    {
        Span<byte> word = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
        output.Write(word);
        // The same type bytes are written out and fed into the CRC.
        var name = Encoding.ASCII.GetBytes(type);
        output.Write(name);
        output.Write(data);
        BinaryPrimitives.WriteUInt32BigEndian(word, Crc32(name, data));
        output.Write(word);
    }

    public static (byte[] Rgba, int W, int H)? Decode(byte[] png)
    {
        // 33 bytes is the smallest possible header: an 8-byte signature plus a 25-byte IHDR chunk
        // (4 + 4 + 13 + 4).
        if (png.Length < 33 || !png.AsSpan(0, 8).SequenceEqual(Signature)) return null;
        int w = 0, h = 0;
        using var data = new MemoryStream();
        for (var pos = 8; pos + 8 <= png.Length;)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(pos));
            // Rejects any length whose body would run past the end of the array.
            if (length < 0 || length > png.Length - pos - 8) return null;
            var type = System.Text.Encoding.ASCII.GetString(png, pos + 4, 4);
            var body = png.AsSpan(pos + 8, length);
            if (type == "IHDR")
            {
                if (body.Length < 13) return null;
                // Only bit depth 8 with color type 6 is accepted, which matches what Encode
                // writes.
                w = BinaryPrimitives.ReadInt32BigEndian(body);
                h = BinaryPrimitives.ReadInt32BigEndian(body[4..]);
                if (w <= 0 || h <= 0) return null;
                if (body[8] != 8 || body[9] != 6) return null;
            }
            else if (type == "IDAT") data.Write(body);
            else if (type == "IEND") break;
            // Moves past the length, type, body and 4-byte CRC. Chunk types other than these three
            // are skipped.
            pos += 12 + length;
        }
        // Deflate cannot expand data by more than about 1032:1, so larger claimed sizes cannot be real.
        var rawLength = ((long)w * 4 + 1) * h;
        if (rawLength > Array.MaxLength || rawLength > data.Length * 1032L) return null;
        data.Position = 0;
        using var zlib = new ZLibStream(data, CompressionMode.Decompress);
        var stride = w * 4;
        var raw = new byte[(stride + 1) * h];
        for (var read = 0; read < raw.Length;)
        {
            var n = zlib.Read(raw, read, raw.Length - read);
            // A stream that ends before every row is filled makes the decode fail.
            if (n == 0) return null;
            read += n;
        }
        var image = new byte[stride * h];
        for (var y = 0; y < h; y++)
        {
            var filter = raw[y * (stride + 1)];
            var line = raw.AsSpan(y * (stride + 1) + 1, stride);
            var dst = image.AsSpan(y * stride, stride);
            var prev = y > 0 ? image.AsSpan((y - 1) * stride, stride) : Span<byte>.Empty;
            for (var i = 0; i < stride; i++)
            {
                // a, b and c are the same channel in the left, upper and upper-left pixels, taken
                // as 0 off the image. Sums wrap modulo 256 through the byte cast.
                var a = i < 4 ? 0 : dst[i - 4];
                var b = y > 0 ? prev[i] : 0;
                var c = i < 4 || y <= 0 ? 0 : prev[i - 4];
                dst[i] = filter switch
                {
                    1 => (byte)(line[i] + a),
                    2 => (byte)(line[i] + b),
                    3 => (byte)(line[i] + (a + b) / 2),
                    4 => (byte)(line[i] + Paeth(a, b, c)),
                    _ => line[i],
                };
            }
        }
        return (image, w, h);
    }

    static int Paeth(int a, int b, int c)
    {
        var p = a + b - c;
        var pa = Math.Abs(p - a);
        var pb = Math.Abs(p - b);
        var pc = Math.Abs(p - c);
        // Ties favor a, then b, then c.
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    static uint Crc32(ReadOnlySpan<byte> type, ReadOnlySpan<byte> data)
    {
        // The type and data are hashed as one continuous stream, starting from all ones and
        // inverted at the end.
        var c = 0xFFFFFFFF;
        foreach (var b in type) c = CrcTable[(int)((c ^ b) & 255)] ^ c >> 8;
        foreach (var b in data) c = CrcTable[(int)((c ^ b) & 255)] ^ c >> 8;
        return c ^ 0xFFFFFFFF;
    }
}
