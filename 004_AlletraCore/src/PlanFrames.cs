using System.Collections.Generic;

namespace Alletra.Core;

/// <summary>The images sent with a plan request: the moment as the viewer sees it (seconds, image),
/// the raw recording at one instant, and whatever the person attached (relative path, image).</summary>
public sealed record PlanFrames(
    IReadOnlyList<(double, byte[])> Styled, byte[]? Raw, double RawTime,
    IReadOnlyList<(string, byte[])> Attachments)
{
    /// <summary>
    /// Shared empty value for requests with no images: no styled frames, no raw frame and no
    /// attachments.
    /// </summary>
    public static readonly PlanFrames None = new([], null, 0, []);
}
