namespace Alletra.Core;

/// <summary>Annotates the paid requests made beneath an async operation so the
/// credit dialog can say what the user's credits pay for instead of a generic
/// “this request”.</summary>
public static class AiFeature
{
    /// <summary>The feature the enclosing operation's paid requests are for, or
    /// null outside any labelled operation.</summary>
    public static string? Current => current.Value;

    /// <summary>The film the enclosing operation belongs to, or null where it is
    /// not a film's own production.</summary>
    public static Guid? Film => film.Value;

    /// <summary>Labels the operation and opens its credit scope.</summary>
    public static async Task<T> WithValueAsync<T>(string feature, Func<Task<T>> work)
    {
        // The previous label is restored afterwards, so a nested label applies only inside its own
        // work and the outer label returns when it finishes.
        var before = current.Value;
        current.Value = feature;
        // Labelling also opens a credit scope, so every paid request beneath one label shares one
        // approval set.
        try { return await ClaudeCreditScope.WithOperationAsync(work).ConfigureAwait(false); }
        finally { current.Value = before; }
    }

    /// <summary>
    /// Scopes only the film id; unlike WithValueAsync it opens no credit scope. A null id clears
    /// the film for the inner work.
    /// </summary>
    public static async Task<T> WithFilmAsync<T>(Guid? id, Func<Task<T>> work)
    {
        var before = film.Value;
        film.Value = id;
        try { return await work().ConfigureAwait(false); }
        finally { film.Value = before; }
    }

    static readonly AsyncLocal<string?> current = new();
    static readonly AsyncLocal<Guid?> film = new();
}
