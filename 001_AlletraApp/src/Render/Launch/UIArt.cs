/*
 * Builds a color palette from a launch look and a brand accent, then draws mock interface pieces
 * (an app window, an input pill, settings fields and buttons, stat cards, icon tiles, bubbles and
 * a mouse pointer) into an ArtContext. Each drawing method gets a width and height and derives a
 * size unit from them, so the same art scales to any area. Callers build one LaunchPalette and
 * pass it to each call; the palette and the context are the only shared state. The helpers treat
 * larger y as higher, which is why labels and title bars sit at Y + Height minus an offset.
 */
using System;
using System.Collections.Generic;
using Alletra.Core;
using Microsoft.UI.Text;
using Windows.Foundation;
using Windows.UI;
using Point = Windows.Foundation.Point;
using Rect = Windows.Foundation.Rect;

namespace Alletra.App.Render.Launch;

/// <summary>The colors of a launch scene, derived from its look and the brand accent.</summary>
internal sealed class LaunchPalette
{
    /// <summary>
    /// Set once by the constructor; every drawing method reads its colors from here rather than
    /// hard-coding them.
    /// </summary>
    public Color Background, Background2, Card, Card2, Text, Muted, Border, Accent, Accent2;
    public bool Dark;

    public LaunchPalette(LaunchLook look, BrandKit brand)
    {
        Accent = Cx.Hex(brand.Accent);
        // Accent2 turns the accent's hue by 0.11 of a full turn, wrapping with % 1, and raises
        // saturation to at least 0.5 and value to at least 0.85; a hue of 0.95 becomes 0.06.
        var (h, s, v) = Cx.ToHsv(Accent);
        Accent2 = Cx.FromHsv((h + 0.11) % 1, Math.Max(0.5, s), Math.Max(0.85, v));
        // Any look other than MacLight and Cb falls to the default dark navy set.
        switch (look)
        {
            case LaunchLook.MacLight:
                Dark = false;
                Background = Cx.Srgb(0.965, 0.968, 0.980);
                Background2 = Cx.Gray(1);
                Card = Cx.Gray(1);
                Card2 = Cx.Srgb(0.95, 0.955, 0.97);
                Text = Cx.Srgb(0.07, 0.08, 0.11);
                Muted = Cx.Srgb(0.42, 0.45, 0.50);
                // Light borders are black at 8% alpha, while the dark looks use white at low
                // alpha.
                Border = Cx.Gray(0, 0.08);
                break;
            case LaunchLook.Cb:
                // Black background, white text.
                Dark = true;
                Background = Cx.Gray(0);
                Background2 = Cx.Gray(0.04);
                Card = Cx.Gray(0.08);
                Card2 = Cx.Gray(0.13);
                Text = Cx.Gray(1);
                Muted = Cx.Gray(0.55);
                Border = Cx.Gray(1, 0.12);
                break;
            default:
                Dark = true;
                Background = Cx.Srgb(0.030, 0.035, 0.055);
                Background2 = Cx.Srgb(0.06, 0.065, 0.10);
                Card = Cx.Srgb(0.09, 0.095, 0.13);
                Card2 = Cx.Srgb(0.13, 0.135, 0.18);
                Text = Cx.Gray(0.97);
                Muted = Cx.Gray(0.62);
                Border = Cx.Gray(1, 0.09);
                break;
        }
    }
}

internal static class UIArt
{
    /// <summary>
    /// The fraction of the width kept as a margin, split evenly: m = width * Pad / 2 puts 30 on
    /// each side of a 1000-wide area.
    /// </summary>
    public const double Pad = 0.06;

    /// <summary>
    /// Negative sizes clamp to zero, so a layout that runs out of room yields empty boxes instead
    /// of negative sizes.
    /// </summary>
    private static Rect Rect(double x, double y, double w, double h) => new(x, y, Math.Max(0, w), Math.Max(0, h));

    /// <summary>The default app window: chrome, sidebar and a three-bubble conversation.</summary>
    public static void AppWindow(ArtContext c, double width, double height, LaunchPalette p,
        IReadOnlyList<string> rows, int? highlight)
    {
        double m = width * Pad / 2;
        var chrome = Rect(m, m, width - 2 * m, height - 2 * m);
        // All window geometry is in hundredths of the chrome width; a 1000-wide area gives a
        // 940-wide chrome and u = 9.4.
        double u = chrome.Width / 100;
        // The last color is black at 0.6 alpha on dark looks and 0.18 on light ones.
        c.Round(chrome, 2.2 * u, p.Card, p.Border, Math.Max(1, u * 0.12), 5 * u, Cx.Gray(0, p.Dark ? 0.6 : 0.18));
        double barH = 5.5 * u;
        // Drawing inside the rounded chrome clip makes the title bar and sidebar follow the
        // window's corner radius.
        c.Clipped(chrome, 2.2 * u, () =>
        {
            // The title bar is the top barH band of the chrome, and the three colored dots sit
            // centered in it, 2.4u apart.
            c.FillRect(Rect(chrome.X, chrome.Y + chrome.Height - barH, chrome.Width, barH), p.Card2);
            for (int i = 0; i < 3; i++)
                c.FillEllipse(Rect(chrome.X + 2.2 * u + i * 2.4 * u, chrome.Y + chrome.Height - barH / 2 - 0.75 * u,
                                   1.5 * u, 1.5 * u),
                              Cx.Srgb(new[] { (1.0, 0.37, 0.34), (1.0, 0.74, 0.18), (0.16, 0.79, 0.33) }[i].Item1,
                                      new[] { (1.0, 0.37, 0.34), (1.0, 0.74, 0.18), (0.16, 0.79, 0.33) }[i].Item2,
                                      new[] { (1.0, 0.37, 0.34), (1.0, 0.74, 0.18), (0.16, 0.79, 0.33) }[i].Item3));
            var body = Rect(chrome.X, chrome.Y, chrome.Width, chrome.Height - barH);
            var sidebar = Rect(body.X, body.Y, 20 * u, body.Height);
            c.FillRect(sidebar, Cx.With(p.Card2, 0.6));
            // Uneven label lengths make the sidebar look like real text; row 0 uses the accent and
            // full text color as the selected item.
            int[] lengths = { 10, 8, 11, 7, 9, 8 };
            for (int i = 0; i < 6; i++)
            {
                // Sidebar rows step down from the top by 4.6u each.
                double y = sidebar.Y + sidebar.Height - 6 * u - i * 4.6 * u;
                c.Round(Rect(sidebar.X + 2.5 * u, y, 2.4 * u, 2.4 * u), 0.6 * u,
                        i == 0 ? p.Accent : Cx.With(p.Muted, 0.35), null);
                c.Round(Rect(sidebar.X + 6 * u, y + 0.5 * u, lengths[i] * u, 1.4 * u), 0.7 * u,
                        i == 0 ? Cx.With(p.Text, 0.85) : Cx.With(p.Muted, 0.45), null);
            }
            double lx = sidebar.X + sidebar.Width + 2.5 * u;
            double rw = 38 * u, row = 9.2 * u;
            // At most seven list rows are drawn, and none when rows is empty.
            for (int i = 0; i < Math.Min(7, rows.Count); i++)
            {
                // Row i's bottom edge, counted down from the top of the body, one row height per
                // index.
                double y = body.Y + body.Height - 3 * u - (i + 1) * row;
                var r = Rect(lx - 1.2 * u, y, rw, row - 1.2 * u);
                // A null or out-of-range highlight matches no row, so nothing is outlined.
                if (highlight == i)
                    c.Round(r, 1.4 * u, Cx.With(p.Accent, 0.16), Cx.With(p.Accent, 0.5), Math.Max(1, 0.12 * u));
                // The avatar dot cycles through Accent2, Accent and Muted by row index.
                c.FillEllipse(Rect(lx, y + 2.2 * u, 3.8 * u, 3.8 * u), i % 3 == 0 ? p.Accent2 : i % 3 == 1 ? p.Accent : p.Muted);
                c.Text(rows[i], new Point(lx + 5.4 * u, y + 4.4 * u), 1.9 * u, p.Text, FontWeights.SemiBold, rw - 12 * u);
                // The preview bar width is (18 + (i * 7) % 11) * u because % binds before +; for
                // row 2 that is 18 + 3 = 21u.
                c.Round(Rect(lx + 5.4 * u, y + 2 * u, (18 + i * 7 % 11) * u, 1.1 * u), 0.5 * u,
                        Cx.With(p.Muted, 0.4), null);
                // Timestamps grow by three minutes per row: 2m, 5m, 8m and so on.
                c.Text($"{2 + i * 3}m", new Point(lx + rw - 6 * u, y + 4.4 * u), 1.5 * u, p.Muted);
            }
            // The conversation panel takes the width left to the right of the list column, less a
            // 4.5u margin.
            var convo = Rect(lx + rw + 1.5 * u, body.Y + 3 * u, body.X + body.Width - lx - rw - 4.5 * u,
                             body.Height - 6 * u);
            c.Round(convo, 1.6 * u, Cx.With(p.Card2, 0.55), null);
            // The panel title repeats the first row, or falls back to "Conversation" when the list
            // is empty.
            c.Text(rows.Count > 0 ? rows[0] : "Conversation", new Point(convo.X + 2.4 * u, convo.Y + convo.Height - 4.5 * u),
                   2.3 * u, p.Text, FontWeights.Bold, convo.Width - 4 * u);
            // Each bubble's width is a fraction of the panel's width; only the middle bubble (i ==
            // 1) is right-aligned and accent-filled as the user's own.
            double[] widths = { 0.7, 0.55, 0.62 };
            for (int i = 0; i < 3; i++)
            {
                double bw = convo.Width * widths[i];
                bool mine = i == 1;
                var r = Rect(mine ? convo.X + convo.Width - 2.4 * u - bw : convo.X + 2.4 * u,
                             convo.Y + convo.Height - 14 * u - i * 8.5 * u, bw, 6.2 * u);
                c.Round(r, 2 * u, mine ? p.Accent : p.Card);
                for (int j = 0; j < 2; j++)
                    c.Round(Rect(r.X + 1.6 * u, r.Y + r.Height - 2.4 * u - j * 2 * u, r.Width * (j == 0 ? 0.8 : 0.55), 1 * u),
                            0.5 * u, mine ? Cx.Gray(1, 0.75) : Cx.With(p.Muted, 0.55));
            }
            // An unsent field at the foot of the conversation.
            c.Round(Rect(convo.X + 2 * u, convo.Y + 2 * u, convo.Width - 4 * u, 5 * u), 2.5 * u,
                    p.Card, p.Border);
        });
    }

    /// <summary>A floating prompt pill with a round accent send button.</summary>
    public static void InputPill(ArtContext c, double width, double height, LaunchPalette p, double focus, bool glass)
    {
        // The margin is 18% of the height; a corner radius of half the pill's height gives round
        // ends.
        double pad = height * 0.18;
        var pill = Rect(pad, pad, width - 2 * pad, height - 2 * pad);
        // With focus above zero, a ring expanded by Pad times the pill height is drawn outside the
        // pill, its alpha scaling with focus up to 0.55.
        if (focus > 0)
            c.Round(ArtContext.Inset(pill, -pill.Height * Pad, -pill.Height * Pad), pill.Height / 2,
                    null, Cx.With(p.Accent, 0.55 * focus), pill.Height * 0.05);
        c.Round(pill, pill.Height / 2,
                glass ? (p.Dark ? Cx.Gray(1, 0.08) : Cx.Gray(1, 0.7)) : p.Card,
                p.Dark ? Cx.Gray(1, 0.16) : Cx.Gray(0, 0.1), Math.Max(1, pill.Height * 0.02),
                pill.Height * 0.35, Cx.Gray(0, p.Dark ? 0.5 : 0.12));
        c.Symbol("sparkle", Rect(pill.X + pill.Height * 0.32, pill.Y + pill.Height / 2 - pill.Height * 0.17,
                                 pill.Height * 0.34, pill.Height * 0.34), p.Accent);
        // The send circle is 72% of the pill height, inset 14% from the right end.
        var send = Rect(pill.X + pill.Width - pill.Height * 0.86, pill.Y + pill.Height * 0.14,
                        pill.Height * 0.72, pill.Height * 0.72);
        c.FillEllipse(send, p.Accent);
        c.Symbol("arrow.up", ArtContext.Inset(send, send.Width * 0.27, send.Height * 0.27), Cx.Gray(1));
    }

    /// <summary>A settings text field with its label above.</summary>
    public static void Field(ArtContext c, double width, double height, LaunchPalette p, string label, double focus = 0)
    {
        // The height is split into ten units: the label sits in the top band and the 5.4u box near
        // the bottom.
        double u = height / 10;
        c.Text(label, new Point(u * 0.4, height - 2.6 * u), 2.2 * u, p.Muted, FontWeights.Medium);
        var box = Rect(u * 0.2, u * 0.4, width - u * 0.4, 5.4 * u);
        // Focus moves the border alpha from 0.4 to 1.0 and thickens it from 0.15u to 0.35u, never
        // below one pixel.
        c.Round(box, 1.3 * u, p.Card2, focus > 0 ? Cx.With(p.Accent, 0.4 + 0.6 * focus) : p.Border, Math.Max(1, (focus > 0 ? 0.35 : 0.15) * u));
    }

    /// <summary>A settings button pill in the accent color with a white title.</summary>
    public static void Button(ArtContext c, double width, double height, LaunchPalette p, string title, double pressed = 0)
    {
        var r = ArtContext.Inset(Rect(0, 0, width, height), height * 0.08, height * 0.10);
        // The sixth argument falls linearly to zero as pressed reaches 1.
        c.Round(r, r.Height * 0.32, p.Accent, null, 1, r.Height * 0.4 * (1 - pressed), Cx.With(p.Accent, 0.50));
        double size = r.Height * 0.36;
        // Measuring the title lets it be centered horizontally inside the pill.
        double tw = c.Measure(title, size, FontWeights.SemiBold);
        c.Text(title, new Point(r.X + r.Width / 2 - tw / 2, r.Y + r.Height / 2 - r.Height * 0.12),
               size, Cx.Gray(1), FontWeights.SemiBold);
    }

    /// <summary>One idle-screen stat card: a big number (or nothing) over a small label.</summary>
    public static void StatCard(ArtContext c, double width, double height, LaunchPalette p, string value, string label, string? icon)
    {
        double m = width * Pad / 2;
        var r = Rect(m, m, width - 2 * m, height - 2 * m);
        double u = r.Width / 40;
        c.Round(r, 2.6 * u, p.Card, p.Border, 1, 3 * u, Cx.Gray(0, p.Dark ? 0.5 : 0.12));
        if (icon is not null)
        {
            var badge = Rect(r.X + 3 * u, r.Y + r.Height - 9 * u, 6 * u, 6 * u);
            c.Round(badge, 1.6 * u, Cx.With(p.Accent, 0.16), null);
            c.Symbol(icon, ArtContext.Inset(badge, 1.4 * u, 1.4 * u), p.Accent);
        }
        // An empty value draws no number, leaving only the label and the optional icon.
        if (value.Length > 0)
        {
            double size = 7 * u;
            while (size > 3 * u && c.Measure(value, size, FontWeights.Bold) > r.Width - 6 * u) size *= 0.92;
            c.Text(value, new Point(r.X + 3 * u, r.Y + 7 * u), size, p.Text, FontWeights.Bold);
        }
        c.Text(label, new Point(r.X + 3 * u, r.Y + 3.2 * u), 2.6 * u, p.Muted, FontWeights.Medium, r.Width - 6 * u);
    }

    /// <summary>An integration's app-icon tile: rounded card with a symbol over it.</summary>
    public static void IconTile(ArtContext c, double width, double height, LaunchPalette p, string symbolName, Color tint)
    {
        double pad = width * 0.12;
        var r = Rect(pad, pad, width - 2 * pad, height - 2 * pad);
        c.Round(r, r.Width * 0.26, p.Card, p.Border, 1, r.Width * 0.12, Cx.Gray(0, p.Dark ? 0.5 : 0.12));
        c.Symbol(symbolName, ArtContext.Inset(r, r.Width * 0.27, r.Height * 0.27), tint);
    }

    /// <summary>One message bubble: the accent when mine, a bordered card otherwise.</summary>
    public static void Bubble(ArtContext c, double width, double height, LaunchPalette p, bool mine)
    {
        var r = ArtContext.Inset(Rect(0, 0, width, height), height * 0.05, height * 0.08);
        c.Round(r, Math.Min(r.Height * 0.35, height * 0.25), mine ? p.Accent : p.Card,
                mine ? null : p.Border, 1, r.Height * 0.18, Cx.Gray(0, p.Dark ? 0.45 : 0.10));
    }

    /// <summary>The mouse pointer, shadowed.</summary>
    public static void Cursor(ArtContext c, double width, double height)
    {
        // The pointer outline is defined in a box 26 units tall, so scaling by height / 26 fits it
        // to the requested height.
        float u = (float)(height / 26.0);
        var ds = c.Ds;
        // The session transform is replaced by a plain scale and put back at the end, so later
        // drawing is unaffected.
        var saved = ds.Transform;
        ds.Transform = System.Numerics.Matrix3x2.CreateScale(u);
        using var path = CursorPath(ds);
        // The filled path is recorded into a command list so the shadow effect can blur it, then
        // drawn one unit lower as a drop shadow.
        using (var cmd = new Microsoft.Graphics.Canvas.CanvasCommandList(ds))
        {
            using (var layer = cmd.CreateDrawingSession())
                layer.FillGeometry(path, Cx.Gray(0));
            using var shadow = new Microsoft.Graphics.Canvas.Effects.ShadowEffect
            {
                Source = cmd,
                BlurAmount = 1.5f,
                ShadowColor = Cx.Gray(0, 0.4),
            };
            ds.DrawImage(shadow, 0, 1);
        }
        // The black body is drawn over its shadow, then outlined in white at 1.4 units with round
        // joins.
        ds.FillGeometry(path, Cx.Gray(0));
        ds.DrawGeometry(path, Cx.Gray(1), 1.4f,
            new Microsoft.Graphics.Canvas.Geometry.CanvasStrokeStyle
            {
                LineJoin = Microsoft.Graphics.Canvas.Geometry.CanvasLineJoin.Round,
            });
        ds.Transform = saved;
    }

    private static Microsoft.Graphics.Canvas.Geometry.CanvasGeometry CursorPath(Microsoft.Graphics.Canvas.ICanvasResourceCreator creator)
    {
        // Polygon vertices in the 26-unit pointer space, starting at the tip and running down the
        // left edge and around the tail.
        var points = new System.Numerics.Vector2[]
        {
            new(2, 2), new(2, 20), new(6.5f, 15.5f), new(9.5f, 22.5f),
            new(12.5f, 21.2f), new(9.6f, 14.4f), new(15.5f, 14.4f),
        };
        return Microsoft.Graphics.Canvas.Geometry.CanvasGeometry.CreatePolygon(creator, points);
    }
}
