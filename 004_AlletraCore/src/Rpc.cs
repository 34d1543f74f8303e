namespace Alletra.Core;

/// <summary>Bodies for database function calls.</summary>
public static class Rpc
{
    /// <summary>No arguments: sent as <c>{}</c>.</summary>
    public sealed class Empty { }
}
