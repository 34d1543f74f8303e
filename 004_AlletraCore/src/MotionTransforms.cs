namespace Alletra.Core;

/// <summary>A layer's animation transform: opacity, a position offset, a scale, a blur sigma and a wipe progress.</summary>
public record struct AnimTransform(double Alpha, double Dx, double Dy, double Scale, double BlurSigma, double Wipe)
{
    /// <summary>
    /// Wipe 1 and Alpha 1 mean fully shown, so the identity leaves a layer unchanged.
    /// </summary>
    public static readonly AnimTransform Identity = new(1, 0, 0, 1, 0, 1);
    /// <summary>
    /// Record equality compares the doubles exactly, so a value that is only near identity is not
    /// identity.
    /// </summary>
    public bool IsIdentity => this == Identity;
}

/// <summary>A layer's loop transform: scale, vertical offset and rotation (radians).</summary>
public readonly record struct LoopTransform(double Scale, double Dy, double RotationRadians)
{
    public static readonly LoopTransform Identity = new(1, 0, 0);
}
