namespace Alletra.Core;

/// <summary>
/// The wording shown before credits are spent, chosen by why the question is being asked.
/// </summary>
public sealed record CreditDetails(
    bool Team = false,
    bool Free = false,
    bool Fallback = false,
    int? Balance = null,
    bool WorkspaceKey = false)
{
    public string Title
    {
        get
        {
            // Fallback wins over Team, so a failed own connection always gets the continue
            // wording.
            if (Fallback)
            {
                return "Continue with Alletra credits?";
            }
            return "How would you like to use Claude?";
        }
    }
    public string ConnectTitle
    {
        get
        {
            // Team projects only connect API keys, so the title drops the account option.
            if (Team)
            {
                return "Connect an API key";
            }
            return "Connect Claude";
        }
    }

    /// <summary>Reason-specific wording, so the sheet doesn't pretend the same cost applies everywhere.</summary>
    public string Explanation
    {
        get
        {
            // Checked first, then WorkspaceKey, then Team; when several flags are set only the
            // earliest match is shown.
            if (Fallback)
            {
                return "Your own Claude connection couldn’t finish this request. You can check your connection or continue with Alletra AI.";
            }
            if (WorkspaceKey)
            {
                // Checked before Team, so a workspace key overrides the general team wording.
                return "Your workspace’s API key goes first. If Alletra AI is needed, it will use your workspace’s credits.";
            }
            if (Team)
            {
                return "Team projects use API keys. Connect your own, or use Alletra AI with your workspace’s credits.";
            }
            return "Connect your Claude account or API key to use your own allowance. Or keep going with Alletra AI using your Alletra credits.";
        }
    }
}

/// <summary>
/// The answer given to the credit question, and whether to remember it.
/// </summary>
public sealed record CreditAnswer(
    ClaudeCreditChoice Choice,
    bool Remember);
