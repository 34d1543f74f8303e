/*
 * Replaces scene calls in a JS source with the versions a model reply returns in fenced blocks,
 * working on UTF-8 bytes throughout. Apply takes the blocks from CodeBlocks and finds the
 * top-level scene calls in both the source and each block with SceneCalls. It maps every returned
 * call onto the source span with the same id, then splices from the highest offset down.
 * SceneCalls steps over comments, strings, template literals and regex literals through
 * SkipLiteral, which asks RegexCanStart whether a slash opens a regex. A source without scenes, a
 * block without scenes, an unknown id or overlapping edits all yield null rather than a partial
 * result.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Alletra.Core.Film;

/// <summary>
/// Splits the studio's answer into its blocks and splices the changed scenes into the code — the outermost
/// <c>M.scene({ id: … }, fn)</c> calls, each found by its id — without touching a line of the scenes it didn't change.
/// The lexer reads a <c>/</c> after <c>(,[=:!&amp;|?{};+-*%&lt;&gt;~^</c> (or the keywords
/// <c>return typeof case else void do in of yield await</c>) as a regex literal, not a divisor.
/// </summary>
public static class FilmPatch
{
    /// <summary>
    /// Start and End are byte offsets into the scanned buffer; End is exclusive and lies past the
    /// call's trailing semicolon when there is one.
    /// </summary>
    public readonly record struct SceneCall(string Id, int Start, int End);

    /// <summary>The largest change, in percent of the file, the revise prompt asks to send as a patch.</summary>
    public const int MaxEightieths = 20;

    /// <summary>the co-studio asks for changed scenes in code blocks that parse as JS.</summary>
    public const string Instruction =
        "Return ONLY the scenes you change, each one complete — the whole `M.scene({ id: … }, (s) => { … });` call — in " +
        "```js blocks\r\n(several scenes may share a block). Don't return scenes you didn't change. If the change needs a helper or constant outside the\r\n" +
        "scenes, also return everything before the first M.scene as a ```js block whose first line is `// PRELUDE`.\r\n" +
        "Never add, remove, rename or reorder scenes, and keep every scene's duration.";

    public static string Apply(string reply, string code)
    {
        var source = Encoding.UTF8.GetBytes(code); // byte offsets: one multi-byte scene can't shift the calls after it
        var calls = SceneCalls(source);
        if (calls == null || calls.Count == 0)
        {
            return null;
        }

        // TryAdd keeps the first span for a duplicated id, so a later scene with the same id in
        // the source is never the one replaced.
        var existing = new Dictionary<string, (int, int)>();
        foreach (var (id, start, end) in calls)
        {
            existing.TryAdd(id, (start, end));
        }

        var patches = new List<(int, int, byte[])>();
        foreach (var block in CodeBlocks(reply))
        {
            var outer = Encoding.UTF8.GetBytes(block);
            // A prelude block replaces bytes 0 up to the first scene's start and gets two newlines
            // appended; if the first scene starts at byte 120, the edit is (0, 120).
            if (block.StartsWith("// PRELUDE", StringComparison.Ordinal))
            {
                // replaces the whole prelude, wherever it is now — so several PRELUDE blocks can't interleave
                patches.Add((0, calls[0].Start, [.. outer, .. "\n\n"u8]));
                continue;
            }

            // A code block that is neither a prelude nor holds a scene call aborts the whole
            // patch.
            var blockCalls = SceneCalls(outer);
            if (blockCalls == null || blockCalls.Count == 0)
            {
                return null;
            }

            foreach (var (id, start, end) in blockCalls)
            {
                if (!existing.TryGetValue(id, out var span))
                {
                    return null; // unknown scene: nothing here is trusted
                }

                // Only the call's own bytes, semicolon included, are taken from the block;
                // anything else in a non-prelude block is dropped.
                patches.Add((span.Item1, span.Item2, outer[start..end]));
            }
        }

        if (patches.Count == 0)
        {
            return null;
        }

        // Sorted by start, descending, each edit's end is compared with the start of the edit
        // before it: (80,120) and (50,90) fail because 90 > 80. The same scene returned twice also
        // fails, since both edits share one span.
        var sorted = patches.OrderByDescending(r => r.Item1).ToList();
        for (var i = 0; i + 1 < sorted.Count; i++)
        {
            if (sorted[i + 1].Item2 > sorted[i].Item1)
            {
                return null; // overlapping edits: say nothing rather than corrupt
            }
        }

        var result = source.ToList();
        // Splicing from the back keeps every earlier offset valid, because each change only moves
        // bytes after its own start.
        foreach (var (start, end, text) in sorted)
        {
            result.RemoveRange(start, end - start);
            result.InsertRange(start, text);
        }

        return Encoding.UTF8.GetString([.. result]);
    }

    /// <summary>the ``` … ``` blocks, trimmed — the prose around them is commentary, never copied in.</summary>
    public static List<string> CodeBlocks(string reply)
    {
        var blocks = new List<string>();
        var rest = reply;
        while (true)
        {
            // The text after an opening fence up to the newline, such as a language tag, is
            // skipped. A block must close with a fence at a line start. An unclosed block stops
            // the scan, so "```js\nA\n```" gives "A".
            var fence = rest.IndexOf("```", StringComparison.Ordinal);
            if (fence < 0)
            {
                break;
            }

            var after = rest[(fence + 3) ..];
            var newline = after.IndexOf('\n');
            if (newline < 0)
            {
                break;
            }

            var inner = after[(newline + 1) ..];
            var close = inner.IndexOf("\n```", StringComparison.Ordinal);
            if (close < 0)
            {
                break;
            }

            blocks.Add(inner[..close].Trim());
            rest = inner[(close + 4) ..];
        }

        return blocks;
    }

    /// <summary>Outermost <c>M.scene(</c> calls with their id and byte range (". call(" etc. can't match: the '(' must follow immediately).</summary>
    public static List<SceneCall> SceneCalls(byte[] s)
    {
        var marker = "M.scene("u8.ToArray();
        var result = new List<SceneCall>();
        var i = 0;
        var depth = 0;
        // depth counts brackets outside literals, and a call is matched only at depth 0, so calls
        // nested inside other brackets are passed over.
        while (i < s.Length)
        {
            var skip = SkipLiteral(s, i);
            if (skip != null)
            {
                if (skip.Value <= i)
                {
                    return null; // no forward progress — refuse to spin rather than hang
                }

                i = skip.Value;
                continue;
            }

            var c = s[i];
            if (c is (byte)'(' or (byte)'[' or (byte)'{')
            {
                depth++;
            }
            else if (c is (byte)')' or (byte)']' or (byte)'}')
            {
                depth--;
            }

            // The preceding byte must not be an identifier byte, which IsIdent counts '.' among,
            // so neither "xM.scene(" nor "a.M.scene(" matches.
            if (depth == 0 && c is (byte)'M' && s.Length - i >= marker.Length && s.AsSpan(i, marker.Length).SequenceEqual(marker) && (i == 0 || !IsIdent(s[i - 1])))
            {
                var j = i + marker.Length;
                // d starts at 1 for the marker's own '(' and reaches 0 at the bracket that closes
                // the call.
                var d = 1;
                while (j < s.Length && d > 0)
                {
                    skip = SkipLiteral(s, j);
                    if (skip != null)
                    {
                        if (skip.Value <= j)
                        {
                            return null;
                        }

                        j = skip.Value; // literals too: a ')' in a string mustn't close the call, nor a '/'-regex hide one
                        continue;
                    }

                    c = s[j];
                    if (c is (byte)'(' or (byte)'[' or (byte)'{')
                    {
                        d++;
                    }
                    else if (c is (byte)')' or (byte)']' or (byte)'}')
                    {
                        d--;
                    }

                    j++;
                }

                // An unbalanced call reaches the end of the input with d above 0, and the whole
                // scan is rejected.
                if (d != 0)
                {
                    return null;
                }

                if (j < s.Length && s[j] == ';')
                {
                    j++;
                }

                // Only the first 300 bytes of the call are searched, and the first id with a
                // quoted value wins. A call without one rejects the whole scan.
                var id = Regex.Match(Encoding.UTF8.GetString(s, i, Math.Min(j, i + 300) - i), @"id:\s*[""'`]([^""'`]+)[""'`]");
                if (!id.Success)
                {
                    return null;
                }

                result.Add(new SceneCall(id.Groups[1].Value, i, j));
                // The scan resumes after the call with depth unchanged, because the call's
                // brackets were counted by d, not depth.
                i = j;
                continue;
            }

            i++;
        }

        return result;
    }

    private static bool RegexCanStart(byte[] s, int i)
    {
        // Walks back over spaces, tabs and line breaks to the last significant byte; at the start
        // of input a slash can only open a regex.
        var p = i - 1;
        while (p >= 0 && s[p] is (byte)' ' or 9 or 10 or 13) // JS whitespace before this one
        {
            p--;
        }

        if (p < 0)
        {
            return true;
        }

        if ("(,=:[!&|?{};+-*%<>~^"u8.ToArray().Contains(s[p]))
        {
            return true;
        }

        // The word before the slash runs back to a dot or a non-identifier byte, so "a.return /x/"
        // still reads "return".
        var e = p;
        while (e >= 0 && IsIdent(s[e]) && s[e] != (byte)'.')
        {
            e--;
        }

        // No identifier bytes before the slash, as in "a) / 2" or "] / 2", means division. A plain
        // word such as "x / 2" also falls to the switch's false.
        if (e >= p)
        {
            return false;
        }

        return Encoding.UTF8.GetString(s, e + 1, p - e) switch
        {
            "return" or "typeof" or "case" or "else" or "void" or "do" or "in" or "of" or "yield" or "await" => true,
            _ => false,
        };
    }

    /// <summary>
    /// The dot counts here so member access blocks the marker match; callers that need a bare word
    /// exclude it themselves.
    /// </summary>
    private static bool IsIdent(byte c) =>
        c is (>= (byte)'0' and <= (byte)'9') or (>= (byte)'A' and <= (byte)'Z') or (>= (byte)'a' and <= (byte)'z') or (byte)'_' or (byte)'$' or (byte)'.';

    /// <summary>
    /// Returns the index just past the literal or comment that starts at i, or null when none does.
    /// </summary>
    private static int? SkipLiteral(byte[] s, int i)
    {
        var c = s[i];
        if (c is (byte)'/' && i + 1 < s.Length)
        {
            if (s[i + 1] == (byte)'/')
            {
                // A line comment stops before its newline, leaving the newline for the caller to
                // scan.
                var j = i + 2;
                while (j < s.Length && s[j] != (byte)'\n')
                {
                    j++;
                }

                return j;
            }

            if (s[i + 1] == (byte)'*')
            {
                var j = i + 2;
                while (j + 1 < s.Length && (s[j] != (byte)'*' || s[j + 1] != (byte)'/'))
                {
                    j++;
                }

                // An unclosed block comment runs to the end of the input.
                return Math.Min(s.Length, j + 2);
            }
        }

        if (c is (byte)'/' && RegexCanStart(s, i))
        {
            // The regex body ends at an unescaped slash outside a character class, or at a
            // newline.
            var j = i + 1;
            var cls = false;
            while (j < s.Length && s[j] != (byte)'\n')
            {
                if (s[j] == (byte)'\\')
                {
                    j += 2;
                    continue;
                }

                if (s[j] == (byte)'[')
                {
                    cls = true;
                }
                else if (s[j] == (byte)']')
                {
                    cls = false;
                }
                else if (s[j] == (byte)'/' && !cls)
                {
                    break;
                }

                j++;
            }

            // Steps past the closing slash, then over the flag letters.
            j++;
            while (j < s.Length && IsIdent(s[j]) && s[j] != (byte)'.')
            {
                j++; // flags
            }

            return Math.Min(s.Length, j);
        }

        if (c is (byte)'"' or (byte)'\'')
        {
            var j = i + 1;
            // A quoted string ends at its matching quote or at a newline; an escape skips the byte
            // after it.
            while (j < s.Length && s[j] != c && s[j] != (byte)'\n')
            {
                if (s[j] == (byte)'\\')
                {
                    j++;
                }

                j++;
            }

            return Math.Min(s.Length, j + 1);
        }

        if (c is (byte)'`')
        {
            var j = i + 1;
            while (j < s.Length && s[j] != (byte)'`')
            {
                if (s[j] == (byte)'\\')
                {
                    j += 2;
                }
                else if (s[j] == (byte)'$' && j + 1 < s.Length && s[j + 1] == (byte)'{')
                {
                    // A substitution is scanned as code with its own brace count and nested
                    // literals skipped. Math.Max forces progress even when a skip does not
                    // advance.
                    var k = j + 2;
                    var d = 1;
                    while (k < s.Length && d > 0)
                    {
                        var skip = SkipLiteral(s, k);
                        if (skip != null)
                        {
                            k = Math.Max(skip.Value, k + 1);
                            continue;
                        }

                        if (s[k] == (byte)'{')
                        {
                            d++;
                        }
                        else if (s[k] == (byte)'}')
                        {
                            d--;
                        }

                        k++;
                    }

                    j = k;
                }
                else
                {
                    j++;
                }
            }

            // The result lands one past the closing backtick, capped at the input length.
            return Math.Min(s.Length, j + 1);
        }

        return null;
    }
}
