namespace Alletra.Core;

/// <summary>
/// Where the user's own credentials live. Keys sit in the secret store under
/// fixed names.
/// </summary>
public sealed class IntegrationsModel(ISecretStore secrets, IPreferenceStore preferences, ICloudContext? cloud = null) : IClaudeEnvironment
{
    ISecretStore secrets = secrets;
    IPreferenceStore preferences = preferences;

    /// <summary>
    /// The account the user is signed in to, or a local stand-in when there is none.
    /// </summary>
    public ICloudContext Cloud { get; set; } = cloud ?? new LocalCloudContext();

    public int Revision { get; private set; }

    public event Action? Changed;

    /// <summary>
    /// Every setter ends here, so listeners can compare Revision to tell whether anything moved
    /// since they last looked.
    /// </summary>
    public void Touch() { Revision++; Changed?.Invoke(); }

    /// <summary>The saved key for a provider, or null if there isn't one.</summary>
    public string? PersonalKey(IntegrationProvider p)
    {
        // An empty stored value counts as no key, so callers only ever see null or a non-empty
        // string.
        var key = secrets.Read(IntegrationProviders.KeyName(p));
        return string.IsNullOrEmpty(key) ? null : key;
    }

    public bool HasPersonalKey(IntegrationProvider p) => PersonalKey(p) is not null;

    public void SaveKey(IntegrationProvider p, string value)
    {
        var key = value.Trim();
        // Saving blank or whitespace-only text removes the key rather than storing an empty
        // secret.
        if (key.Length == 0) secrets.Delete(IntegrationProviders.KeyName(p)); else secrets.Write(IntegrationProviders.KeyName(p), key);
        Touch();
    }

    public void RemoveKey(IntegrationProvider p) { secrets.Delete(IntegrationProviders.KeyName(p)); Touch(); }

    /// <summary>A key as shown back, with only its last four characters left.</summary>
    public static string Masked(string key)
        => "••••" + (key.Length > 4 ? key[^4..] : key);

    /// <summary>
    /// The method to try first.
    ///
    /// When no newer preference is stored, the older "claudeAccess" setting is
    /// read instead, and anything else it holds means Claude's account.
    /// </summary>
    public ClaudeRoute Preferred
    {
        get
        {
            // A stored newer preference wins and is passed through Migrated; the older setting is
            // read only when this one is absent or unparseable.
            if (ClaudeRoutes.Parse(preferences.Get("claudePreferred")) is { } raw) return ClaudeRoutes.Migrated(raw);
            return ClaudeRoutes.Parse(preferences.Get("claudeAccess")) switch
            {
                ClaudeRoute.Api => ClaudeRoute.Api,
                ClaudeRoute.Alletra => ClaudeRoute.Alletra,
                _ => ClaudeRoute.Subscription,
            };
        }
        set { preferences.Set("claudePreferred", ClaudeRoutes.Raw(value)); Touch(); }
    }

    /// <summary>
    /// Whether the Claude subscription may be tried at all.
    /// </summary>
    public bool SubscriptionEnabled
    {
        // Anything other than the exact text "false", including no value at all, leaves the
        // subscription enabled.
        get { return preferences.Get("claudeSubscriptionEnabled") != "false"; }
        set { preferences.Set("claudeSubscriptionEnabled", value ? "true" : "false"); Touch(); }
    }

    /// <summary>
    /// Whether the account may use keys of its own.
    /// </summary>
    public bool OwnKeysAllowed => Cloud.OwnKeysAllowed;

    public bool ForTeam => Cloud.ForTeam;
    public string? PersonId => Cloud.PersonId;
    public string? WorkspaceId => Cloud.WorkspaceId;

    /// <summary>
    /// Where this person and this workspace each keep their answer.
    ///
    /// Per-workspace only for somebody on a team.
    /// </summary>
    public string CreditKey => ClaudeCreditChoices.Key(PersonId, ForTeam ? WorkspaceId : null);

    public ClaudeCreditChoice CreditChoice
    {
        // The key depends on the person, and on the workspace only for a team, so switching either
        // reads a different answer.
        get { return ClaudeCreditChoices.Parse(preferences.Get(CreditKey)); }
        // NotAnswered is written as null rather than as a value, so the question reads as
        // unanswered again.
        set { preferences.Set(CreditKey, value == ClaudeCreditChoice.NotAnswered ? null : ClaudeCreditChoices.Raw(value)); Touch(); }
    }

    /// <summary>
    /// Which provider responds to image prompts.
    /// Gemini is the default.
    /// </summary>
    public ImageProvider PreferredImage
    {
        // Any stored value other than "openai", including none, falls back to Gemini.
        get => preferences.Get("imageProvider") == "openai" ? ImageProvider.OpenAi : ImageProvider.Gemini;
        set { preferences.Set("imageProvider", value == ImageProvider.OpenAi ? "openai" : "gemini"); Touch(); }
    }
}
