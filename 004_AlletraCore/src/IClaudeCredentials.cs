namespace Alletra.Core;

/// <summary>The person's own ways into Claude: a signed-in Claude account and a saved API key.</summary>
public interface IClaudeCredentials
{
    bool HasAccount { get; }
    /// <summary>The saved API key, or empty.</summary>
    string PersonalApiKey { get; }
    Task<string> AccountTokenAsync(CancellationToken cancel);
    /// <summary>A fresh account token after <paramref name="rejected"/> was refused.</summary>
    Task<string> RenewAsync(string rejected, CancellationToken cancel);
}
