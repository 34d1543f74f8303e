using System.Text.RegularExpressions;

namespace Alletra.Core;

/// <summary>Which sentences are voiced, which are on-screen text. One source of truth for all three tracks.</summary>
public static class ScriptLines {

    /// <summary>
    /// An override wins even when empty; otherwise the Aida text, or nothing.
    /// </summary>
    public static List<string> Of(LaunchBrief b) =>
        (b.ScriptOverride ?? (b.Aida.IsEmpty ? "" : b.Aida.Text)).Split('\n')
        .Select(line => Regex.Replace(line.Trim(), @"^[A-Z][A-Z0-9 ()\-/]+:\s*", ""))   // strip "HOOK:" / "VISUAL:" labels
        .Where(s => s.Length > 0).ToList();
}
