namespace Alletra.Core;

/// <summary>
/// Axis-aligned rectangle in normalized 0..1 map coordinates (consistent with Point).
/// </summary>
public readonly record struct Rect(double X, double Y, double Width, double Height)
{
    public double MinX => X;
    public double MinY => Y;
    public double MaxX => X + Width;
    public double MaxY => Y + Height;
    public double MidX => X + Width / 2;
    public double MidY => Y + Height / 2;
    public Point Origin => new(X, Y);
    public Size Size => new(Width, Height);

    public Rect Inset(double dx, double dy) => new(X + dx, Y + dy, Width - 2 * dx, Height - 2 * dy);
    public Rect Offset(double dx, double dy) => new(X + dx, Y + dy, Width, Height);

    public bool Contains(Point p) => p.X >= X && p.X <= MaxX && p.Y >= Y && p.Y <= MaxY;

    public Rect Union(Point p)
    {
        double x = Math.Min(X, p.X), y = Math.Min(Y, p.Y);
        double r = Math.Max(MaxX, p.X), b = Math.Max(MaxY, p.Y);
        return new Rect(x, y, r - x, b - y);
    }

    public Rect Intersect(Rect o)
    {
        double x = Math.Max(X, o.X), y = Math.Max(Y, o.Y);
        double r = Math.Min(MaxX, o.MaxX), b = Math.Min(MaxY, o.MaxY);
        if (r <= x || b <= y) return new Rect(x, y, 0, 0);
        return new Rect(x, y, r - x, b - y);
    }

    public static Rect Mix(Rect a, Rect b, double p) =>
        new(
            a.X + (b.X - a.X) * p,
            a.Y + (b.Y - a.Y) * p,
            a.Width + (b.Width - a.Width) * p,
            a.Height + (b.Height - a.Height) * p
        );

    public static readonly Rect Unit = new(0, 0, 1, 1);
}
