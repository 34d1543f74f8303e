/*
 * Keeps the user's saved Copilot prompts as one JSON list under a single preference key, and
 * offers them alongside a fixed built-in set. The constructor loads the saved list once. Save and
 * Remove change the in-memory list, then Persist rewrites the whole list and raises Changed.
 * Matches and All always combine saved and built-in snippets, with saved ones first.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alletra.Core;

/// <summary>
/// Reusable Copilot requests. A snippet is remembered per Mac: the video it was written
/// against is what's open, not stored with it.
/// </summary>
public sealed class CopilotSnippets
{
    private const string Key = "copilot.snippets";
    private readonly IPreferenceStore prefs;

    public sealed class Snippet
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Title { get; set; } = "";
        public string Prompt { get; set; } = "";
        public string Symbol { get; set; } = "bolt.fill";
    }

    public static readonly IReadOnlyList<Snippet> BuiltIn = new Snippet[]
    {
        new() { Title = "Zoom into the click", Prompt = "Zoom into what I click here", Symbol = "plus.magnifyingglass" },
        new() { Title = "Box around this", Prompt = "Put a box around this", Symbol = "rectangle.dashed" },
        new() { Title = "Speed up this part", Prompt = "This part is slow — speed it up", Symbol = "hare" },
        new() { Title = "Cut my mistake", Prompt = "Cut my mistake here", Symbol = "scissors" },
        new() { Title = "Explain step by step", Prompt = "Explain this step by step with a clean animation", Symbol = "list.number" },
        new() { Title = "Hide private info", Prompt = "Hide any private info on screen here", Symbol = "eye.slash" },
        new() { Title = "Title for this section", Prompt = "Add a title here that says what this section is about", Symbol = "textformat" },
        new() { Title = "Full-screen explainer", Prompt = "Cover the full video frame with an animation that explains what I'm saying here", Symbol = "rectangle.inset.filled" },
    };

    public List<Snippet> Saved { get; private set; } = new();
    public event Action? Changed;

    public CopilotSnippets(IPreferenceStore prefs)
    {
        this.prefs = prefs;
        try
        {
            var json = prefs.Get(Key);
            // If the stored text is not valid JSON, Saved stays empty and the next Save or Remove
            // overwrites the stored value.
            if (json != null) Saved = JsonSerializer.Deserialize<List<Snippet>>(json, AlletraJson.Compact) ?? new();
        }
        catch (JsonException) { } // reset on first save
    }

    /// <summary>
    /// Saved snippets come before the built-in ones, so the user's own show up first in searches; a
    /// new list is built on every read.
    /// </summary>
    public IReadOnlyList<Snippet> All => Saved.Concat(BuiltIn).ToList();

    /// <summary>What "/" finds: by title or prompt; nothing typed yet, everything.</summary>
    public IReadOnlyList<Snippet> Matches(string query)
    {
        // Trimming '/' and spaces from both ends lets "/zoom" and "zoom" match the same snippets,
        // and lowercasing both sides ignores case.
        var q = query.ToLowerInvariant().Trim('/', ' ');
        return q.Length == 0 ? All : All.Where(s =>
            s.Title.ToLowerInvariant().Contains(q) || s.Prompt.ToLowerInvariant().Contains(q)).ToList();
    }

    public void Save(string prompt)
    {
        var title = prompt.Trim();
        // The duplicate check compares the trimmed prompt exactly, so prompts that differ only in
        // case are both kept.
        if (title.Length == 0 || Saved.Any(s => s.Prompt == title)) return;
        // The title keeps the first five words, e.g. "cut the long pause near the end" becomes
        // "cut the long pause near…". Because runs of spaces also collapse, a shorter prompt with
        // double spaces still gets the ellipsis.
        var oneLine = string.Join(" ", title.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(5));
        // Inserting at index 0 keeps the newest snippet first.
        Saved.Insert(0, new() { Title = oneLine.Length < title.Length ? oneLine + "…" : oneLine, Prompt = title });
        Persist();
    }

    public void Remove(Guid id) { Saved.RemoveAll(s => s.Id == id); Persist(); }

    private void Persist()
    {
        // Changed fires only after the store has been written.
        prefs.Set(Key, JsonSerializer.Serialize(Saved, AlletraJson.Compact));
        Changed?.Invoke();
    }
}
