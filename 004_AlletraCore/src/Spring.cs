namespace Alletra.Core;

public static class MathX
{
    public static double Clamp01(double v) => Math.Clamp(v, 0, 1);
    public static double Smoothstep(double p) => p * p * (3 - 2 * p);
    public static double EaseOutCubic(double p) => 1 - Math.Pow(1 - p, 3);
}

/// <summary>
/// Semi-implicit Euler damped harmonic oscillator:
/// acceleration = -stiffness*(value-target) - damping*velocity.
/// </summary>
public struct Spring
{
    public double Value;
    public double Velocity;

    public Spring(double value)
    {
        Value = value;
        Velocity = 0;
    }

    public void Step(double target, double dt, SpringParams p)
    {
        var acceleration = (-p.Stiffness * (Value - target) - p.Damping * Velocity);
        Velocity += acceleration / p.Mass * dt;
        Value += Velocity * dt;
    }
}
