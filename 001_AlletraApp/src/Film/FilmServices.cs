using Alletra.App.Claude;
using Alletra.Core;
using Alletra.Core.Film;

namespace Alletra.App.Film;

/// <summary>
/// The services Film uses, and the seam tests sit behind: a test that wants a
/// different model or service sets it here instead of changing global state.
/// </summary>
public static class FilmServices
{
    /// <summary>
    /// Null means no override. Setting it back to null restores the app's model.
    /// </summary>
    static IClaude? claude;

    /// The model Film's dialogue and coverage wiring call: the app's model unless a
    /// test substitutes its own.
    public static IClaude Claude
    {
        get => claude ?? AiServices.Claude;
        set => claude = value;
    }

    /// The screen-mapping and website-kit services the form and web build steps rely
    /// on. Default null.
    public static IFilmUiServices? Ui { get; set; }

    /// The wired services, or an empty service when nothing is wired.
    internal static IFilmUiServices Studio => Ui ?? new NoUiServices();

    /// Voiceover generation returning (wav, marks).
    public static Func<string, string?, double, string?, string?, Action<string>?, CancellationToken, Task<(string? Wav, List<VoiceLine>? Marks)>>? MakeVoiceover { get; set; }
}

public sealed record VoiceLine(string Text, double Start, double? At, double? Duration, List<string>? Keywords, string? Emotion);

/// <summary>
/// Used when no account is connected. Both calls throw an authentication failure instead of
/// returning, so callers handle it like a rejected key.
/// </summary>
sealed class UnavailableClaude : IClaude
{
    public Task<ClaudeReply> CompleteAsync(ClaudeRequest request, CancellationToken cancel = default)
        => throw new ClaudeFailure("Claude isn't connected: add your Claude account or API key in Settings → Integrations.", ClaudeErrorKind.Auth);
    public IAsyncEnumerable<ClaudeStreamItem> StreamAsync(ClaudeRequest request, CancellationToken cancel = default)
        => throw new ClaudeFailure("Claude isn't connected: add your Claude account or API key in Settings → Integrations.", ClaudeErrorKind.Auth);
}

/// Timestamped progress lines, at most once per change.
sealed class RunLog
{
    readonly string path;
    readonly DateTime start = DateTime.UtcNow;
    readonly object gate = new();
    string last = "";
    public RunLog(string path) => this.path = path;
    public void Step(string message)
    {
        // Only Step drops a message equal to the previous one, so polling an unchanged status
        // writes one line. Note always writes.
        if (message == last) return;
        last = message;
        Note(message);
    }
    public void Note(string message)
    {
        var t = DateTime.UtcNow - start;
        // Minutes are not wrapped at 60: 75 min 5 s prints as [75:05].
        var line = $"[{(int)t.TotalMinutes:00}:{t.Seconds:00}] {message}\n";
        // Keeps lines from concurrent callers from interleaving in the file.
        lock (gate)
        {
            // IO errors are swallowed so logging never fails the run. The line is lost.
            try { File.AppendAllText(path, line); } catch (IOException) { }
        }
    }
}
