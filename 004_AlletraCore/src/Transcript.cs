/*
 * Turns timed caption words into editing and subtitle data. WordsFromTokens builds CaptionWord
 * lists from model tokens; Index, Lines and Find locate words by time for display; WordCuts,
 * LongPauses and IsFiller yield time ranges to cut; Cues maps words through a TimeMap into
 * output-time cues that Subtitles formats. Most methods sort by T themselves, but Index takes the
 * word list in the order given and needs it already sorted by time.
 */
using System.Linq;
using System.Text;

namespace Alletra.Core;

public static class Transcript
{
    public sealed class Index
    {
        private readonly double[] starts;
        private readonly double[] ends;

        public Index(IReadOnlyList<CaptionWord> words, IEnumerable<Slice> slices)
        {
            // Both WordAt's binary search and the Kept loop below rely on words arriving in time
            // order, since j only ever moves forward.
            starts = words.Select(w => w.T).ToArray();      // sorted — binary-search the time
            ends = words.Select(w => w.End).ToArray();
            var keeps = slices.Select(s => (s.Start, s.End)).OrderBy(r => r.Start).ToList();
            int j = 0;
            foreach (var w in words)
            {
                // A word counts as kept when its midpoint lies inside any slice, both ends
                // inclusive; slices ending before the midpoint are skipped for good, which is safe
                // only while midpoints rise.
                double mid = w.T + w.D / 2;
                while (j < keeps.Count && keeps[j].End < mid) j++;
                bool kept = false;
                for (int k = j; k < keeps.Count && keeps[k].Start <= mid; k++)
                    if (keeps[k].End >= mid) { kept = true; break; }
                Kept.Add(kept);
            }

            int start = 0;
            for (int i = 1; i < words.Count; i++)
            {
                // Paragraphs are half-open index ranges (From, To); a new one starts after 60
                // words or when the silence before a word exceeds 1.2 s.
                if (i - start >= 60 || words[i].T - words[i - 1].End > 1.2)
                { Paragraphs.Add((start, i)); start = i; }
            }
            if (words.Count > 0) Paragraphs.Add((start, words.Count));
        }

        public List<(int From, int To)> Paragraphs { get; } = [];
        public List<bool> Kept { get; } = [];

        public int? WordAt(double t)
        {
            int lo = 0, hi = starts.Length;
            // lo stops at the first word starting after t. With starts 0, 1, 2 and ends 0.5, 1.5,
            // 2.5, t = 1.2 gives lo = 2 and word 1, while t = 1.7 gives word 1 too but 1.7 is past
            // its end, so null.
            while (lo < hi) { int m = (lo + hi) / 2; if (starts[m] <= t) lo = m + 1; else hi = m; }
            return lo > 0 && t < ends[lo - 1] ? lo - 1 : null;
        }
    }

    public static List<List<CaptionWord>> Lines(IEnumerable<CaptionWord> words, int maxCharacters = 42)
    {
        var lines = new List<List<CaptionWord>>();
        var current = new List<CaptionWord>();
        foreach (var w in words.OrderBy(w => w.T))
        {
            // current.Count adds one space per word already on the line, covering the join to the
            // new word: "hello" and "world" plus "again" gives 5 + 5 + 2 + 5 = 17.
            int length = current.Sum(c => c.Text.Length) + current.Count + w.Text.Length;
            if (current.Count > 0 && (length > maxCharacters || w.T - current[^1].End > 0.8))
            {
                lines.Add(current);
                current = [];
            }
            current.Add(w);
        }
        if (current.Count > 0) lines.Add(current);
        return lines;
    }

    public static (int Line, int Word)? Find(IReadOnlyList<List<CaptionWord>> lines, double t)
    {
        for (int l = 0; l < lines.Count; l++)
        {
            var line = lines[l];
            // The first line whose window, from 0.10 s before its first word to 0.4 s after its
            // last, holds t wins; pos stays 0 when t falls before the first word's start.
            if (t < line[0].T - 0.10 || t > line[^1].End + 0.4) continue;
            int pos = 0;
            for (int w = 0; w < line.Count; w++)
                if (line[w].T <= t) pos = w;
            return (l, pos);
        }
        return null;
    }

    /// <summary>
    /// Turns model tokens into words with timings: every token whose text starts with a space
    /// opens a new word.
    /// </summary>
    public static List<CaptionWord> WordsFromTokens(
        IReadOnlyList<string> tokens, IReadOnlyList<double> starts, IReadOnlyList<double> ends)
    {
        var words = new List<CaptionWord>();
        var text = new StringBuilder();
        double t0 = 0, t1 = 0;

        void Flush()
        {
            string w = text.ToString().Trim(' ', '\t', '\n');
            if (w.Length > 0) words.Add(new CaptionWord { T = t0, D = Math.Max(0.05, t1 - t0), Text = w });
            text.Clear();
        }

        for (int i = 0; i < tokens.Count; i++)
        {
            string token = tokens[i].Replace('▁', ' ');
            // Every space-starting token opens a word, with the exception of a token made only
            // of punctuation or symbols, which stays glued to the end of the word before it.
            bool opens = token.StartsWith(' ') || text.Length == 0;
            bool punctuation = token.Trim().Length > 0 && token.Trim().All(c => char.IsPunctuation(c) || char.IsSymbol(c));
            // A leading-space token such as " !" does not flush, so it joins the previous word as
            // "Hi !" rather than becoming a word of its own.
            if (opens && !punctuation && text.Length > 0) Flush();
            // t0 is the start of a word's first token and t1 the furthest token end seen; Flush
            // floors the duration at 0.05 s. The starts and ends lists must be at least as long as
            // tokens.
            if (text.Length == 0) t0 = starts[i];
            text.Append(token);
            t1 = Math.Max(t1, ends[i]);
        }
        Flush();
        return words;
    }

    public static readonly HashSet<string> Fillers =
        ["um", "umm", "uh", "uhh", "uhm", "er", "erm", "ah", "hmm", "mm"];

    /// <summary>A word is a filler only as a whole word, with surrounding punctuation
    /// trimmed — "erm" inside "terms" is kept.</summary>
    public static bool IsFiller(CaptionWord w) =>
        Fillers.Contains(w.Text.ToLowerInvariant().Trim(',', '.', '!', '?', ';', ':', '"', '\'', '…', '-', ' '));

    /// <summary>The cut list for every word — widened slightly (0.02 s each side), with
    /// nearly touching cuts merged.</summary>
    public static List<(double From, double To)> WordCuts(IEnumerable<CaptionWord> words)
    {
        var cuts = new List<(double From, double To)>();
        foreach (var w in words.OrderBy(w => w.T))
        {
            var cut = (From: w.T - 0.02, To: w.T + w.D + 0.02);
            // Words at 1.0–1.3 and 1.5–1.8 give cuts 0.98–1.32 and 1.48–1.82; the gap of 0.16 is
            // under 0.25, so they merge into 0.98–1.82.
            if (cuts.Count > 0 && cut.From - cuts[^1].To < 0.25)
                cuts[^1] = (cuts[^1].From, Math.Max(cuts[^1].To, cut.To));
            else cuts.Add(cut);
        }
        return cuts;
    }

    /// <summary>Every gap between words longer than the given length, less a quarter
    /// second kept on each side.</summary>
    public static List<(double From, double To)> LongPauses(
        IEnumerable<CaptionWord> words, double longerThan = 1.0)
    {
        var ordered = words.OrderBy(w => w.T).ToList();
        var pauses = new List<(double, double)>();
        for (int i = 0; i + 1 < ordered.Count; i++)
        {
            double from = ordered[i].End + 0.25, to = ordered[i + 1].T - 0.25;
            // Taking 0.25 off each side and 0.5 off the limit makes this the same as a raw gap
            // above longerThan: a word ending at 2.0 and the next starting at 3.5 give the pause
            // 2.25–3.25.
            if (to - from > longerThan - 0.5) pauses.Add((from, to));
        }
        return pauses;
    }

    public static string Subtitles(IEnumerable<CaptionWord> words, TimeMap map, SubtitleFormat format, double offset = 0)
    {
        // The offset is added after mapping, so it shifts output times, not source times.
        var cues = Cues(words, map).Select(c => (c.T + offset, c.End + offset, c.Lines)).ToList();
        // Each SRT or VTT block ends in a newline and blocks are joined by another, leaving one
        // blank line between cues; any other format puts all cue text on a single line.
        return format switch
        {
            SubtitleFormat.Srt => string.Join("\n", cues.Select((c, i) =>
                $"{i + 1}\n{Timestamp(c.Item1, ',')} --> {Timestamp(c.Item2, ',')}\n{string.Join("\n", c.Lines)}\n")),
            SubtitleFormat.Vtt => "WEBVTT\n\n" + string.Join("\n", cues.Select(c =>
                $"{Timestamp(c.Item1, '.')} --> {Timestamp(c.Item2, '.')}\n{string.Join("\n", c.Lines)}\n")),
            _ => string.Join(' ', cues.Select(c => string.Join(' ', c.Lines))) + "\n"
        };
    }

    public static List<(double T, double End, string[] Lines)> Cues(
        IEnumerable<CaptionWord> words, TimeMap map)
    {
        var cues = new List<(double T, double End, string[] Lines)>();
        var line = new List<(CaptionWord Word, double Start, double End)>();

        void Flush()
        {
            if (line.Count == 0) return;
            double from = line[0].Start, to = line[^1].End;
            // A cue is held at least 0.4 s, though the overlap pass below can shorten it again.
            cues.Add((from, Math.Max(to, from + 0.4), Balance(line.Select(l => l.Word.Text).ToList())));
            line.Clear();
        }

        foreach (var w in words.OrderBy(w => w.T))
        {
            // The start is sampled just inside the word, and a word is dropped when its start or
            // midpoint has no output time; a missing end falls back to the midpoint.
            double? start = map.ToOutput(w.T + Math.Min(0.01, w.D / 2));
            if (start is not { } from) continue;
            double? mid = map.ToOutput(w.T + w.D / 2);
            if (mid is not { } at) continue;
            double? end = map.ToOutput(w.T + w.D);
            double to = end ?? at;
            if (line.Count > 0)
            {
                int characters = line.Sum(l => l.Word.Text.Length) + line.Count;
                bool sentence = line[^1].Word.Text.Length > 0 &&
                    ".?!".Contains(line[^1].Word.Text[^1]);
                // A cue ends at 84 characters, at 6 seconds, at a pause or a jump back in
                // time, or at a sentence's end once it holds more than 24 characters.
                if (characters + w.Text.Length > 84 || to - line[0].Start > 6 ||
                    from - line[^1].End > 0.8 || from < line[^1].End - 0.01 || sentence && characters > 24)
                    Flush();
            }
            line.Add((w, from, to));
        }
        Flush();
        // A cue that overlaps the next one ends where the next one begins.
        for (int i = 0; i < cues.Count - 1; i++)
            if (cues[i].End > cues[i + 1].T)
                cues[i] = (cues[i].T, cues[i + 1].T, cues[i].Lines);
        return cues;
    }

    /// <summary>
    /// Splits a cue longer than 42 characters into two reading lines of near equal length.
    /// </summary>
    static string[] Balance(List<string> words)
    {
        string joined = string.Join(' ', words);
        if (joined.Length <= 42 || words.Count <= 1) return [joined];
        // Every split point is tried and ties keep the earliest, so the result is one or two
        // lines; a single word stays one line however long.
        int cut = 1, best = int.MaxValue;
        for (int i = 1; i < words.Count; i++)
        {
            int gap = Math.Abs(string.Join(' ', words.Take(i)).Length - string.Join(' ', words.Skip(i)).Length);
            if (gap < best) { best = gap; cut = i; }
        }
        return [string.Join(' ', words.Take(cut)), string.Join(' ', words.Skip(cut))];
    }

    internal static string Timestamp(double t, char separator)
    {
        // Negative times clamp to zero and hours never wrap: 3723.4567 s rounds to 3723457 ms,
        // which prints as 01:02:03,457 with a comma separator.
        long ms = (long)Math.Round(Math.Max(0, t) * 1000);
        return $"{ms / 3_600_000:00}:{ms / 60_000 % 60:00}:{ms / 1000 % 60:00}{separator}{ms % 1000:000}";
    }
}
