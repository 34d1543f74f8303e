namespace Alletra.Core;

/// <summary>The person's Claude account (through <see cref="ClaudeOAuth"/>) and their saved API key.</summary>
public sealed class ClaudeCredentials(ClaudeOAuth oauth, ISecretStore secrets) : IClaudeCredentials
{
    public bool HasAccount => oauth.HasAccount;
    public string PersonalApiKey => secrets.Read(IntegrationProvider.Claude.KeyName()) ?? "";
    public Task<string> AccountTokenAsync(CancellationToken cancel) => oauth.AccessTokenAsync(cancel);
    public Task<string> RenewAsync(string rejected, CancellationToken cancel) => oauth.RenewAsync(rejected, cancel);
}
