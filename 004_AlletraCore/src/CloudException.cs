using System.Text.Json;

namespace Alletra.Core;

/// <summary>
/// Raised when a cloud call fails. <see cref="Status"/> carries the HTTP code (0 when the call never got an answer) 
/// and <see cref="Code"/> the server's own machine-readable code.
/// </summary>
public sealed class CloudException(string message, int status = 0, string? code = null) : Exception(message)
{
    /// <summary>
    /// Zero means no HTTP answer was received.
    /// </summary>
    public int Status { get; } = status;
    public string? Code { get; } = code;
}
