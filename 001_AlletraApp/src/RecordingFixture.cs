/*
 * Builds a repeatable test recording project. Paint draws a 1280x720 dashboard-like frame whose
 * layout depends on the time, and 120 frames (12 s at 10 fps) are written to a temporary MP4. That
 * MP4 is turned into a project with ProjectFactory.FromVideo. Make then adds the four Clicks and
 * eased mouse moves between them, and saves both the input and the project. The scene changes at
 * 3, 6 and 9 s line up with the first three click times. All drawing goes through Set, which
 * handles clipping, alpha blending and the bottom-up BGRA layout.
 */
namespace Alletra.App;

/// A deterministic .alletra with a mouse track and clicks: a video of screen-like
/// content whose layout changes at known times.
static class RecordingFixture
{
    const int W = 1280, H = 720, Fps = 10;
    public const double Duration = 12;

    public static string Make(string name, bool tall = false)
    {
        // An empty ALLETRA_PROJECTS counts as unset and falls back to the temp folder.
        string parent = Environment.GetEnvironmentVariable("ALLETRA_PROJECTS") is { Length: > 0 } root
            ? root : Path.GetTempPath();
        Directory.CreateDirectory(parent);

        // A GUID makes the temporary name unique, so parallel runs do not collide while frames are
        // written.
        string movie = Path.Combine(Path.GetTempPath(), "alletra-fixture-" + Guid.NewGuid().ToString("N") + ".mp4");
        Film.CanvasVideo.WriteFrames(movie, W, H, Fps, (int)(Duration * Fps), new Film.FramePainter((i, px) => Paint(i / (double)Fps, px)));

        string restingFolder = Path.Combine(parent, name + ".alletra");
        // A folder left under this name by an earlier run is removed first, so each run starts
        // clean.
        if (Directory.Exists(restingFolder)) Directory.Delete(restingFolder, true);
        // The movie is renamed to `name` before import, overwriting any file of that name, and it
        // is deleted once FromVideo returns.
        string cursorVideo = Path.Combine(Path.GetTempPath(), name + ".mp4");
        File.Move(movie, cursorVideo, true);
        var bundle = Alletra.Core.ProjectFactory.FromVideo(cursorVideo, parent, W, H);
        File.Delete(cursorVideo);

        bundle.Document.Name = "Acme dashboard walkthrough";
        foreach (var c in Clicks) bundle.Input.Clicks.Add(new Alletra.Core.ClickEvent(c.T, c.X, c.Y, 0));
        // A smoothed path between the click targets so the cursor moves between clicks.
        var path = new List<(double T, double X, double Y)> { (0, W / 2.0, 420) };
        path.AddRange(Clicks);
        for (int i = 0; i + 1 < path.Count; i++)
        {
            var a = path[i]; var b = path[i + 1];
            // Each segment is sampled every 0.1 s from its start up to, but not including, its end
            // time. The loop stops before the last point, so no move is recorded after the final
            // click.
            for (double t = a.T; t < b.T; t += 0.1)
            {
                double f = (t - a.T) / (b.T - a.T);
                // Smoothstep easing, 3f²−2f³, starts and ends each segment at rest. For the 3→6 s
                // segment at t = 4.5, f = 0.5 and s = 0.5, so the cursor is halfway between the
                // two clicks.
                double s = f * f * (3 - 2 * f);
                bundle.Input.Moves.Add(new Alletra.Core.MouseSample(t, a.X + (b.X - a.X) * s, a.Y + (b.Y - a.Y) * s, 0));
            }
        }
        // A portrait capture area for the tall variant.
        if (tall) { bundle.Input.AreaWidth = 720; bundle.Input.AreaHeight = 1280; }
        bundle.SaveInput();
        bundle.Save();
        return bundle.Folder;
    }

    public static readonly (double T, double X, double Y)[] Clicks = [(3, 110, 222), (6, 1164, 48), (9, 760, 470), (10.5, 900, 640)];

    static void Paint(double t, Span<byte> px)
    {
        // Scene 0 runs before 3 s, scene 1 from 3 s, scene 2 from 6 s and scene 3 from 9 s, so t =
        // 6 gives scene 2.
        int scene = t < 3 ? 0 : t < 6 ? 1 : t < 9 ? 2 : 3;
        // Later calls paint over earlier ones, so the order of these calls sets what appears on
        // top.
        Fill(px, 0, 0, W, H, 0xF4F5F8);                //  canvas
        Fill(px, 0, 0, 220, H, 0x1C2030);              //  sidebar
        Round(px, 20, 22, 30, 30, 0x6C5CE7, 8);
        Fill(px, 62, 30, 90, 12, 0xE8EAF2);
        // The highlighted sidebar row is row 2 during scene 1 and row 0 otherwise.
        int active = scene == 1 ? 2 : 0;
        for (int i = 0; i < 6; i++)
        {
            int y = 96 + i * 42;
            if (i == active) Round(px, 12, y, 196, 34, 0x2E3550, 8);
            Round(px, 26, y + 10, 14, 14, i == active ? 0x8B7CFF : 0x5A6178, 4);
            // `%` binds before `+`, so the width is 70 + (i*23 % 60); for i = 3 that is 70 + 9 =
            // 79.
            Fill(px, 52, y + 12, 70 + i * 23 % 60, 10, i == active ? 0xFFFFFF : 0x8A90A6);
        }
        Fill(px, 220, 0, W - 220, 96, 0xFFFFFF);       //  header
        Fill(px, 220, 95, W - 220, 1, 0xE3E6EE);
        Fill(px, 252, 30, 180, 16, 0x1C2030);
        Fill(px, 252, 56, 260, 10, 0x9AA0B4);
        Round(px, 1110, 30, 108, 36, 0x6C5CE7, 10);
        Fill(px, 1136, 44, 56, 8, 0xFFFFFF);
        if (scene == 1)
        {   //  chart
            Round(px, 252, 124, 996, 560, 0xFFFFFF, 14);
            Fill(px, 284, 156, 160, 14, 0x1C2030);
            for (int i = 0; i < 14; i++)
            {
                // Bar heights run from 120 to 380 and all bars end at y = 640. For i = 0, sin(1) ≈
                // 0.841 gives 120 + 239 = 359.
                int hgt = 120 + (int)(260 * (0.5 + 0.5 * Math.Sin(i * 0.9 + 1)));
                Round(px, 300 + i * 66, 640 - hgt, 40, hgt, i % 3 == 0 ? 0x6C5CE7 : 0xB9B1FF, 6);
            }
        }
        else
        {   //  cards
            long[] tints = [0x00B894, 0x0984E3, 0xE17055];
            for (int i = 0; i < 3; i++)
            {
                int x = 252 + i * 336;
                Round(px, x, 124, 312, 150, 0xFFFFFF, 14);
                Fill(px, x + 24, 150, 90, 10, 0x9AA0B4);
                Fill(px, x + 24, 178, 140, 26, 0x1C2030);
                Round(px, x + 24, 228, 264, 8, 0xEEF0F5, 4);
                Round(px, x + 24, 228, 90 + i * 60, 8, tints[i], 4);
            }
            Round(px, 252, 298, 996, 386, 0xFFFFFF, 14);
            for (int i = 0; i < 7; i++)
            {
                int y = 330 + i * 48;
                Fill(px, 284, y, 160, 10, i == 0 ? 0x5A6178 : 0xC3C8D6);
                Fill(px, 520, y, 120, 10, 0xC3C8D6);
                Round(px, W - 180, y - 4, 96, 18, i % 2 == 0 ? 0xD5F5EC : 0xFDE3DC, 9);
            }
        }
        if (scene == 3)
        {   //  a highlighted card and a toast
            // Drawn after the cards, so this covers the first card at the same rectangle.
            Round(px, 252, 124, 312, 150, 0xEFEBFF, 14);
            Round(px, 252, 124, 312, 4, 0x6C5CE7, 2);
            Fill(px, 276, 150, 120, 10, 0x6C5CE7);
            Fill(px, 276, 178, 200, 26, 0x1C2030);
            Round(px, 520, 640, 340, 48, 0x1C2030, 12);
            Round(px, 540, 656, 16, 16, 0x00B894, 8);
            Fill(px, 568, 660, 200, 10, 0xFFFFFF);
        }
        if (scene == 2)
        {   //  modal over dim backdrop — click 3 lands on "Confirm"
            // The dim runs before the modal is drawn, so it darkens everything except the modal.
            Dim(px, 0.45);
            Round(px, 440, 180, 400, 330, 0xFFFFFF, 16);
            Fill(px, 472, 214, 170, 16, 0x1C2030);
            Round(px, 472, 260, 336, 40, 0xF1F2F6, 8);
            Round(px, 472, 318, 336, 40, 0xF1F2F6, 8);
            Round(px, 472, 376, 336, 40, 0xF1F2F6, 8);
            Round(px, 700, 448, 108, 40, 0x6C5CE7, 10);
            Fill(px, 726, 464, 56, 8, 0xFFFFFF);
            Round(px, 580, 448, 108, 40, 0xF1F2F6, 10);
        }
    }

    static void Set(Span<byte> px, int x, int y, long rgb, double a = 1)
    {   // bounds-checked blend; rows are stored bottom-up, bytes blue-green-red-alpha
        // The unsigned casts reject negative and too-large coordinates with one comparison each.
        if ((uint)x >= W || (uint)y >= H) return;
        // The rows are flipped, so y = 0 lands in the last stored row, at byte offset 719 × 1280 ×
        // 4.
        int dst = ((H - 1 - y) * W + x) * 4;
        byte r = (byte)(rgb >> 16), g = (byte)(rgb >> 8), b = (byte)rgb;
        // The new colour is weighted by `a` and the existing byte by 1 − a, truncated by the cast.
        // Blending 0 and 255 at a = 0.5 gives 127.
        px[dst] = (byte)(px[dst] * (1 - a) + b * a);
        px[dst + 1] = (byte)(px[dst + 1] * (1 - a) + g * a);
        px[dst + 2] = (byte)(px[dst + 2] * (1 - a) + r * a);
        px[dst + 3] = 255;
    }

    static void Fill(Span<byte> px, int x, int y, int w, int h, long rgb)
    {
        for (int j = y; j < y + h; j++)
            for (int i = x; i < x + w; i++)
                Set(px, i, j, rgb);
    }

    static void Round(Span<byte> px, int x, int y, int w, int h, long rgb, int r)
    {
        // The radius is capped at half the shorter side, so a 264x8 bar with radius 4 becomes a
        // full pill shape.
        r = Math.Min(r, Math.Min(w, h) / 2);
        for (int j = y; j < y + h; j++)
            for (int i = x; i < x + w; i++)
            {
                // dx and dy measure from the pixel centre to the inner rectangle, which is the
                // shape shrunk by r on every side. Both are zero inside it.
                double dx = Math.Max(0, Math.Max(x + r - i - 0.5, i + 0.5 - (x + w - r)));
                double dy = Math.Max(0, Math.Max(y + r - j - 0.5, j + 0.5 - (y + h - r)));
                double dist = Math.Sqrt(dx * dx + dy * dy) - r;
                // Coverage fades over one pixel around the rounded edge: a pixel centre exactly on
                // the arc (dist 0) gets half coverage, and pixels more than half a pixel outside
                // are skipped.
                double cover = Math.Clamp(0.5 - dist, 0, 1);
                if (cover > 0) Set(px, i, j, rgb, cover);
            }
    }

    static void Dim(Span<byte> px, double amount)
    {
        // Bytes are B, G, R, A, so each pixel moves toward blue 20, green 22, red 32 by `amount`,
        // and alpha is left as it is. At 0.45 a channel of 255 becomes 149.
        for (int i = 0; i < px.Length; i += 4)
        {
            px[i] = (byte)(px[i] * (1 - amount) + 20 * amount);
            px[i + 1] = (byte)(px[i + 1] * (1 - amount) + 22 * amount);
            px[i + 2] = (byte)(px[i + 2] * (1 - amount) + 32 * amount);
        }
    }
}
