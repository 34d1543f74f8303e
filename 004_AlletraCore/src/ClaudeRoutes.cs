namespace Alletra.Core;

/// <summary>The order in which the ways to Claude are tried, and their names.</summary>
public static class ClaudeRoutes
{
    /// <summary>Own ways first where allowed, then Alletra's AI; the preferred leads; a team skips the personal plan.</summary>
    public static List<ClaudeRoute> For(bool ownKeysAllowed, ClaudeRoute preferred, bool subscriptionEnabled,
        bool hasAccount, bool hasPersonalKey, bool forTeam)
    {
        var routes = new List<ClaudeRoute>();
        if (ownKeysAllowed)
        {
            if (subscriptionEnabled && hasAccount && !forTeam) routes.Add(ClaudeRoute.Subscription);
            if (hasPersonalKey) routes.Add(ClaudeRoute.Api);
        }
        routes.Add(ClaudeRoute.Alletra);
        var first = Migrated(preferred);
        if (routes.Remove(first)) routes.Insert(0, first);
        return routes;
    }

    /// <summary>The route a stored "my own" / "our key" answer stands for.</summary>
    public static ClaudeRoute Migrated(ClaudeRoute route) => route switch
    {
        ClaudeRoute.PersonalAccount => ClaudeRoute.Subscription,
        ClaudeRoute.CompanyConnection => ClaudeRoute.Api,
        _ => route,
    };

    public static string Title(ClaudeRoute route) => Migrated(route) switch
    {
        ClaudeRoute.Subscription => "Your Claude plan",
        ClaudeRoute.Api => "Your API key",
        _ => "Alletra AI",
    };

    /// <summary>The stored form: "subscription", "api", "alletra", …</summary>
    public static string Raw(ClaudeRoute route) => TemplateLibrary.Camel(route.ToString());

    public static ClaudeRoute? Parse(string? raw) =>
        raw is not null && Enum.TryParse<ClaudeRoute>(raw, true, out var r) && Enum.IsDefined(r) ? r : null;
}

/// <summary>Where the credit answer is kept, and its stored form.</summary>
public static class ClaudeCreditChoices
{
    /// <summary>The preference key for one person, and one workspace when given.</summary>
    public static string Key(string? personId = null, string? workspaceId = null) =>
        "claudeCreditChoice" + (personId is { Length: > 0 } ? "." + personId : "")
            + (workspaceId is { Length: > 0 } ? "." + workspaceId : "");

    public static string Raw(ClaudeCreditChoice choice) => TemplateLibrary.Camel(choice.ToString());

    /// <summary>Anything unreadable counts as not answered, so the question is asked again.</summary>
    public static ClaudeCreditChoice Parse(string? raw) =>
        raw is not null && Enum.TryParse<ClaudeCreditChoice>(raw, true, out var c) && Enum.IsDefined(c) ? c : ClaudeCreditChoice.NotAnswered;
}
