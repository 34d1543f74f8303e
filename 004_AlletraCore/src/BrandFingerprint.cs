namespace Alletra.Core;

/// <summary>What one render chose on each variety axis, keyed by the axis' raw value.</summary>
public sealed class BrandFingerprint
{
    public string Kind { get; set; } = "";
    public string Title { get; set; } = "";
    public DateTime Date { get; set; } = DateTime.UtcNow;
    public Dictionary<string, string> Picks { get; set; } = new();
}
