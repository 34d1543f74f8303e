using System.Text.RegularExpressions;

namespace Alletra.Core;

/// <summary>One shot of the script, with its motion idea. The story, made deliberate.</summary>
public sealed record StoryBeat(string Time, string Text, string Motion) {

    /// <summary>Shot-list table → story beats on a video clock.</summary>
    public static List<StoryBeat> Parse(string shotList) {
        var header = new List<string>();
        var beats = new List<StoryBeat>();
        foreach (var raw in shotList.Split('\n')) {
            string line = raw.Trim();
            if (!line.StartsWith('|')) continue;
            string[] cols = line.Split('|');
            var cells = cols.Skip(1).Take(Math.Max(0, cols.Length - 2)).Select(c => c.Trim()).ToList();
            // A row made only of dashes, colons and spaces is the table divider; an empty row also
            // passes this test.
            if (cells.All(c => c.All(ch => "-: ".Contains(ch)))) continue;          // the divider row
            // The first non-divider row becomes the header, matched by substring in lower case.
            if (header.Count == 0) { header = cells.Select(c => c.ToLowerInvariant()).ToList(); continue; }
            string Cell(string name) { int i = header.FindIndex(o => o.Contains(name)); return i < 0 || i >= cells.Count ? "" : cells[i]; }
            string onScreen = Clean(Cell("on-screen"));
            if (onScreen.Length == 0) continue;
            // A missing or unparsable start leaves 0, so that beat is timed 0:00.
            _ = double.TryParse(Cell("start"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double start);
            // Truncates to whole seconds; 83.7 becomes "1:23".
            int sec = (int)start;
            beats.Add(new StoryBeat($"{sec / 60}:{sec % 60:00}", onScreen, ShortMotion(Cell("motion"))));
        }
        return beats;
    }

    static string Clean(string s) => s.Replace("`", "").Replace("**", "").Replace("\"", "").Trim();

    /// <summary>A card's motion cell often carries parenthetical draft notes; keep the idea, drop the scaffolding.</summary>
    static string ShortMotion(string s) {
        string t = Regex.Replace(s, "`[^`]*`", "").Replace("**", "");       // metadata tags
        // Everything from the first semicolon or opening parenthesis is dropped.
        int cut = t.IndexOfAny([';', '(']);
        if (cut >= 0) t = t[..cut];
        t = t.Trim().Trim(',', '.', '!', '?', ':', ';', '-', '—', '–', ' ');
        // Over 90 characters keeps the first 88 plus an ellipsis.
        return t.Length > 90 ? t[..88] + "…" : t;
    }
}
