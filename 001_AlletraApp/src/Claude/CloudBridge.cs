using Alletra.Core;
using Microsoft.UI.Dispatching;

namespace Alletra.App.Claude;

/// <summary>
/// Connects the AI services to the Cloud account: access tokens, sign-in state, team and workspace.
/// </summary>
internal sealed class CloudBridge : IAccessTokenSource, ICloudContext
{
    /// <summary>Points the access-token seam at Cloud and hands Integrations this context.</summary>
    public static void Install()
    {
        var bridge = new CloudBridge();
        // Set before Ensure, so the access-token seam already points at Cloud when the services
        // are built.
        AiServices.AccessTokens = bridge;
        AiServices.IsSignedIn = () => Alletra.Core.Cloud.Shared.IsSignedIn;
        AiServices.RequestAlletraSignIn = () => AiServices.Ui?.TryEnqueue(static () =>
            Alletra.App.UI.SettingsWindow.Show(Alletra.App.UI.SettingsSection.Account));

        // Ensure comes before this line so Integrations is non-null; it returns at once if the
        // services were already built.
        AiServices.Ensure();
        AiServices.Integrations!.Cloud = bridge;
    }

    public async Task<string?> AccessTokenAsync(CancellationToken cancel)
    {
        if (!Alletra.Core.Cloud.Shared.IsSignedIn) return null;
        // Any failure other than cancellation is treated as having no token; cancellation is
        // passed on to the caller.
        try { return await Alletra.Core.Cloud.Shared.AccessTokenAsync(cancel).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException) { return null; }
    }

    public bool IsSignedIn => Alletra.Core.Cloud.Shared.IsSignedIn;
    /// <summary>
    /// A null team counts as not a team.
    /// </summary>
    public bool ForTeam => Alletra.Core.Cloud.Shared.Team is { Personal: false };

    /// <summary>Your id as Cloud has it.</summary>
    public string? PersonId => Alletra.Core.Cloud.Shared.UserId?.ToString();

    /// <summary>Your team's id as Cloud has it.</summary>
    public string? WorkspaceId => Alletra.Core.Cloud.Shared.TeamId?.ToString();

    public bool OwnKeysAllowed => PlanInfo.OwnKeys(Billing.Current);
}
