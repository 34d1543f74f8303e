namespace Alletra.App;

/// <summary>What the latest release's new features point at (an inspector tab, "record", "brands"…), kept until seen.</summary>
internal static class NewBadges
{
    private const string Key = "whatsNew.badges";

    public static IReadOnlyList<string> All => (Settings.Get<string>(Key) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);

    public static void Add(IEnumerable<string> targets) =>
        Settings.Set(Key, string.Join(",", All.Concat(targets.Select(t => t.Trim().ToLowerInvariant())).Where(t => t.Length > 0).Distinct()));

    /// <summary>The target has been looked at: its badge goes.</summary>
    public static void Seen(string target) => Settings.Set(Key, string.Join(",", All.Where(t => t != target)));
}
