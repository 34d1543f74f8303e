namespace Alletra.Core;

public readonly record struct Vector(double Dx, double Dy)
{
    public double Length => Math.Sqrt(Dx * Dx + Dy * Dy);
}
