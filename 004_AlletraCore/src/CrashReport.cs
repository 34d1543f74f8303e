using System.Text;

namespace Alletra.Core;

/// <summary>
/// One captured crash or bug report. Deliberately small and self-describing so a report can
/// be read by hand, pasted into an email, or attached to an issue without the app present.
/// </summary>
public sealed record CrashReport
{
    /// <summary>Short, human-scannable id — also the file name suffix.</summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Defaults to local time with its offset; Save builds the file name from it, so two reports in
    /// the same millisecond still differ by Id.
    /// </summary>
    public DateTimeOffset Time { get; init; } = DateTimeOffset.Now;

    /// <summary>"exception" for a caught failure, "unclean-exit" for one we infer afterwards.</summary>
    public string Kind { get; init; } = "exception";

    /// <summary>Where it was caught.</summary>
    public string Where { get; init; } = "";

    /// <summary>The exception's type name, or "" for an unclean exit.</summary>
    public string Type { get; init; } = "";

    /// <summary>The user-visible message.</summary>
    public string Message { get; init; } = "";

    /// <summary>Stack trace (scrubbed).</summary>
    public string Stack { get; init; } = "";

    /// <summary>
    /// Version, Os and Arch are passed through unscrubbed, exactly as the caller gave them.
    /// </summary>
    public string Version { get; init; } = "";
    public string Os { get; init; } = "";
    public string Arch { get; init; } = "";

    /// <summary>What the user was doing just before.</summary>
    public string[] Breadcrumbs { get; init; } = [];

    /// <summary>True once a human has opened / dismissed it in the inbox.</summary>
    public bool Reviewed { get; init; }

    /// <summary>Headline for the inbox row, depending on the kind of report.</summary>
    public string Title => Kind is "unclean-exit"
        ? "Alletra closed unexpectedly last time"
        : "Alletra quit unexpectedly";

    /// <summary>Build a report from a caught exception, unwrapping aggregates and attaching context.</summary>
    public static CrashReport FromException(
        string where, Exception exception, string message,
        string version, string os, string arch, string[]? breadcrumbs = null)
    {
        // Aggregate failures (export, transcode) hide the useful type underneath.
        var real = exception;
        while (real.InnerException is { } inner) real = inner;

        // Type and Message come from the innermost exception, but Stack uses the outermost
        // ToString, which already includes the inner chain. The passed message is used only when
        // the inner message is empty.
        return new CrashReport
        {
            Where = CrashScrub.Text(where),
            Type = real.GetType().FullName ?? "unknown",
            Message = CrashScrub.Text(real.Message is { Length: > 0 } ? real.Message : message),
            Stack = CrashScrub.Text(exception.ToString()),
            Version = version,
            Os = os,
            Arch = arch,
            Breadcrumbs = breadcrumbs ?? Alletra.Core.Breadcrumbs.Snapshot()
        };
    }

    /// <summary>
    /// The human-readable form, for pasting into an email or an issue: what happened, where,
    /// what Alletra was doing, and what was done just before.
    /// </summary>
    public string Text()
    {
        // Blank lines separate the header, the stack and the breadcrumbs so the pasted text reads
        // in blocks.
        var b = new StringBuilder();
        b.AppendLine($"Alletra {Version}  ·  {Os}  ·  {Arch}");
        b.AppendLine($"{Time:yyyy-MM-dd HH:mm:ss zzz}  ·  {Kind}  ·  {Where}");
        // An unclean exit has no Type, so only the bare message is printed in that case.
        if (Type.Length > 0) b.AppendLine($"{Type}: {Message}");
        else if (Message.Length > 0) b.AppendLine(Message);

        if (Stack.Length > 0)
        {
            b.AppendLine();
            b.AppendLine(Stack.TrimEnd());
        }

        if (Breadcrumbs.Length > 0)
        {
            b.AppendLine();
            b.AppendLine("Last things done:");
            // Only the last 25 breadcrumbs are printed, even though the report keeps them all.
            foreach (var entry in Breadcrumbs.TakeLast(25))
                b.AppendLine("  " + entry);
        }

        return b.ToString();
    }
}
