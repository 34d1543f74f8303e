namespace Alletra.App.UI.Onboarding;

/// A single spring, integrated in four substeps per frame, with the frame time capped
/// so a slow display refresh rate can never blow it up.
internal sealed class Spring(double value, double response = 0.4, double damping = 0.8)
{
    public double Value = value;
    public double Target = value;
    public double Velocity;
    public double Response = response;
    public double Damping = damping;

    public void Snap(double v)
    {
        Value = Target = v;
        Velocity = 0;
    }

    public void Step(double dt)
    {
        // Capping the step at 50 ms keeps a stalled frame from overshooting; each substep is then
        // at most 12.5 ms.
        dt = Math.Min(dt, 0.05);
        // Response is the period in seconds, floored at 0.01 so a zero or negative value cannot
        // divide by zero.
        var w = 2 * Math.PI / Math.Max(0.01, Response);
        var sub = dt / 4;
        for (int i = 0; i < 4; i++)
        {
            var accel = w * w * (Target - Value) - 2 * Damping * w * Velocity;
            Velocity += accel * sub;
            Value += Velocity * sub;
        }
    }
}
