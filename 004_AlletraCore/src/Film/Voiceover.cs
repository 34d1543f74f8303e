using System.Globalization;
using System.Text.Json.Nodes;

namespace Alletra.Core.Film;

/// A natural-sounding ElevenLabs voice the client can pick.
public sealed record NarrationVoice(string Id, string Name, string Detail);

/// <summary>One narrated line from <see cref="Voiceover.ParseDrafts"/>, already checked.</summary>
public sealed record VoiceDraft(
    string Text, string Emotion,
    List<string>? Keywords,
    double? Pause)
{
    public string Text { get; init; } = Text;
    public string Emotion { get; init; } = Emotion;
    public List<string>? Keywords { get; init; } = Keywords;
    public double? Pause { get; init; } = Pause;
}

/// Building a voice-led film's soundtrack: a voice picker, a model for what the voice will read, the check of doubtful ElevenLabs
/// recordings, and stitching the lines together at their measured lengths. Pure and free of the app and the app's own conventions,
/// so it verifies without reaching the network or the app's files.
public static class Voiceover
{
    /// <summary>The text the voice sample plays — only ever played, never stored.</summary>
    public const string SampleText = "Meet your next launch video. Recorded in minutes, ready to ship.";

    /// <summary>The ElevenLabs model — the most natural multilingual one.</summary>
    public const string Model = "eleven_multilingual_v2";

    /// <summary>The delivered soundtrack's sample rate.</summary>
    public const int Rate = 48000;

    public const string System = "You write narration for premium product launch films. Story first, every word earns its place.";

    public static NarrationVoice? Find(string id) => Voices.FirstOrDefault(v => v.Id == id);

    /// <summary>The full voice_settings JSON for one line — stability, similarity, style, speaker boost — by its emotion.</summary>
    public static JsonObject Settings(string emotion)
    {
        // The match ignores case. Any other emotion, including "confident", gets the default
        // settings.
        var (s, b, st) = emotion.ToLowerInvariant() switch
        {
            "urgent" => (0.25, 0.9, 0.45),
            "whisper" => (0.3, 0.92, 0.3),
            "dramatic" => (0.45, 0.88, 0.35),
            "warm" => (0.65, 0.82, 0.2),
            "neutral" => (0.7, 0.85, 0.2),
            _ => (0.6, 0.85, 0.25),
        };
        return new JsonObject
        {
            ["stability"] = s,
            ["similarity_boost"] = b,
            ["style"] = st,
            ["use_speaker_boost"] = true,
        };
    }

    /// <summary>The request body for one line.</summary>
    public static string SpeechBody(string text, string emotion) => new JsonObject
    {
        ["text"] = text,
        ["model_id"] = Model,
        ["voice_settings"] = Settings(emotion),
    }.ToJsonString();

    /// <summary>Whether the bytes look like an MP3: MP3s start with the ID3 tag ("ID3") or
    /// an MPEG frame sync (0xFF followed by 111xxxxx).</summary>
    public static bool IsUsableMp3(ReadOnlySpan<byte> data) => data.Length > 3
        && ((data[0] == 0x49 && data[1] == 0x44 && data[2] == 0x33) || (data[0] == 0xFF && ((data[1] & 0xE0) == 0xE0)));

    /// <summary>The word budget for a film: about 2.3 words a second, with four seconds of the length held back.</summary>
    public static int WordBudget(double length) => (int)((length - 4) * 2.3);

    /// <summary>The latest any line's end may be: the length less the breathing room.</summary>
    public static double Target(double length) => length - 2.2;

    /// <summary>The prompt for "Write the voiceover" — story first, written to be spoken, within the word budget.</summary>
    public static string WritePrompt(string script, string product, double length, string feedback)
    {
        int budget = WordBudget(length);
        // An empty product name becomes "a product", and empty feedback adds no FIX line.
        string subject = product.Length == 0 ? "a product" : product;
        string note = feedback.Length == 0 ? "" : "\nFIX: " + feedback;
        return
            $$"""
            Write the VOICEOVER for a {{(int)Math.Round(length)}}-second launch film for {{subject}}. This film is
            VOICE-LED: the narration is the story, and the picture is built around it afterwards — every on-screen word will be one of the
            keywords the voice is saying at that moment. Write it like the narrator of a premium brand launch film (think Apple, Stripe,
            Linear, top agency product films).

            THE STORY ARC (adapt it to the product; skip what doesn't fit):
              1. The world / the pain, in one or two confident sentences — set up why this matters now.
              2. The turn — "That's why…" / "So we built…" / a sharp question.
              3. "Meet <product>." — then one sentence on what it does.
              4. The product, shown working: walk through each feature as a flowing journey ("From … to …, where …"), each clause one
                 concrete thing the viewer SEES happen on screen.
              5. The payoff — a rhythmic triad of outcomes ("X gets faster. Y becomes effortless. Z gets better.").
              6. The close — the tagline, then the product name (and the CTA with the URL if there is one) as the last line.

            CRAFT:
              - Continuous and flowing — one story, not a list of slogans. Break long sentences into clauses; each clause is its own line,
                so each can get its own shot. Lists land item by item ("Moving faster, / reaching further, / adapting in real time").
              - The voice EXPLAINS and CONNECTS; the screen carries the punch words. Don't just read the slogans out — speak full,
                natural sentences that tell the viewer what happens and why it matters, with the client's strongest words inside them as
                the keywords. e.g. slogan "Zooms that follow your cursor" → voice: "Every click becomes a smooth zoom that follows your
                cursor" (keywords: "smooth zoom", "follows your cursor"). Each feature: what it does + what it means for the viewer.
              - Connective tissue between beats ("It all starts with…", "From … to …, where …", "And when it's time to …", "That's why …")
                so the film feels like one story told by one person. A few short punchy lines for rhythm are good — not all of them.
              - At most a third of the lines may repeat a script line word for word (keep those for the hook, the turn and the close).
                Every other line is a spoken sentence you wrote that carries the script's words as its keywords.
              - Plain, confident, specific. No hype ("revolutionary", "game-changing", "unleash"), no questions back to back, no puns.
              - About {{budget}} words in total (≈ 2.3 words per second), never more than {{budget + 8}}.
              - keywords: the 1–4 words of each line that go on screen as it's spoken — exactly as they appear in the line (they become the
                kinetic type). Every line has keywords except pure connectors.
              - pause: seconds of silence BEFORE the line — 0.15–0.35 inside a sentence, 0.5–0.9 between sections, ~0.6 before "Meet …"
                and before the final name. The first line's pause is when the voice starts (0.4–1.0).
              - emotion per line: confident (default), warm (outcomes, proof), dramatic (the reveal, the close), whisper (an intimate turn),
                urgent (only for a pain hook), neutral.
            {{note}}

            ON-SCREEN SCRIPT (approved by the client — the facts and their wording; don't invent features):
            {{script}}

            Reply with JSON only: {"lines":[{"text":"…","keywords":["…"],"pause":0.5,"emotion":"confident"}, …]}
            """;
    }

    /// <summary>Parses "Write the voiceover": every line with text, its emotion, keywords and pause.</summary>
    public static List<VoiceDraft> ParseDrafts(string reply)
    {
        string body = ClaudeContent.CodeBlock(reply, "json");
        // Only the span from the first '{' to the last '}' is parsed, so prose around the JSON is
        // ignored.
        int from = body.IndexOf('{'), to = body.LastIndexOf('}');
        if (from < 0 || to <= from) throw new ClaudeFailure("The voiceover script came back unreadable.", ClaudeErrorKind.Other);
        JsonNode? node;
        try { node = JsonNode.Parse(body[from..(to + 1)]); }
        catch (global::System.Text.Json.JsonException) { throw new ClaudeFailure("The voiceover script came back unreadable.", ClaudeErrorKind.Other); }
        if (node?["lines"] is not JsonArray array || array.Count == 0)
            throw new ClaudeFailure("The voiceover script came back unreadable.", ClaudeErrorKind.Other);
        var result = new List<VoiceDraft>();
        foreach (var item in array)
        {
            // Entries that aren't objects or have blank text are dropped. The reply fails only if
            // no line survives.
            if (item is not JsonObject o) continue;
            string text = o["text"] is JsonValue tv && tv.TryGetValue(out string? t) ? t!.Trim() : "";
            if (text.Length == 0) continue;
            string emotion = o["emotion"] is JsonValue ev && ev.TryGetValue(out string? e) ? e! : "confident";
            List<string>? keywords = o["keywords"] is JsonArray ka
                ? ka.Select(x => x is JsonValue v && v.TryGetValue(out string? k) ? k : "").Where(s => s.Length > 0).ToList() : null;
            // A pause that isn't a number stays null, and Layout then chooses its default.
            double? pause = o["pause"] is JsonValue pv && pv.TryGetValue(out double p) ? p : null;
            result.Add(new VoiceDraft(text, emotion, keywords, pause));
        }
        if (result.Count == 0) throw new ClaudeFailure("The voiceover script came back unreadable.", ClaudeErrorKind.Other);
        return result;
    }

    /// <summary>The layout for measured lines and their measured lengths: a pause before each (the opening pause at the front, the rest
    /// between), with any spare time up to the target spread over the pauses between lines. When the voice ran over and there's another
    /// try left, returns an empty layout and a line to write asking for a shorter script; the layout otherwise.</summary>
    public static (double[] starts, string? retry) Layout(
        IReadOnlyList<VoiceDraft> drafts, IReadOnlyList<double> durations, double length, bool lastAttempt)
    {
        double cap = Target(length);
        // The opening pause has no upper cap, only a 0.3 s floor. Later pauses are held to
        // 0.15–1.6 s, with 0.35 s when the model gave none.
        double first = Math.Max(0.3, drafts[0].Pause ?? 0.6);
        double[] pauses = drafts.Select((_, k) => k == 0 ? first : Math.Min(1.6, Math.Max(0.15, drafts[k].Pause ?? 0.35))).ToArray();
        double spoken = durations.Sum() + pauses.Sum();
        // A 0.3 s slack is allowed before asking for a rewrite. On the last attempt an overlong
        // read is laid out anyway, so the starts simply run past the target. Example: spoken 30.0
        // s against a cap of 27.8 s is 2.2 s over, giving ceil(2.2 × 2.4) + 2 = 8 words to cut.
        if (spoken > cap + 0.3 && !lastAttempt)
            return ([], $"Spoken, it ran {spoken.ToString("0.0", CultureInfo.InvariantCulture)}s but must end by {cap.ToString("0.0", CultureInfo.InvariantCulture)}s. Cut {(int)Math.Ceiling((spoken - cap) * 2.4) + 2} words or more — tighter clauses, keep the story arc, the product name and the CTA.");
        // The unspread pauses are kept, so spoken still reflects what the voice actually needs.
        var p = (double[])pauses.Clone();
        double room = cap - spoken;
        // Spare time goes only to the pauses between lines, never the opening one. m is at least
        // 1, so a single line divides by nothing zero. Each pause stays capped at 1.6 s, so some
        // room can go unused. Example: 2 s spare over five lines adds 0.5 s to each of the last
        // four pauses.
        if (room > 0) for (int k = 1, m = Math.Max(1, p.Length - 1); k < p.Length; k++) p[k] = Math.Min(1.6, p[k] + room / m);
        var starts = new double[drafts.Count];
        double t = 0;
        // Each start is the previous line's end plus its own pause, so the lines never overlap as
        // long as the durations match the audio.
        for (int k = 0; k < drafts.Count; k++) { starts[k] = t + p[k]; t = starts[k] + durations[k]; }
        return (starts, null);
    }

    /// <summary>Levels the soundtrack: the loudness is measured over the samples that aren't near-silent, the whole track is raised
    /// (at most eightfold) to a level that carries, and peaks above 0.7 are softly limited so no sample reaches full scale.</summary>
    public static void Normalize(float[] samples)
    {
        double sum = 0; int count = 0;
        foreach (float f in samples) if (Math.Abs(f) > 0.01) { sum += f * f; count++; }
        if (count == 0) return;
        // The gain brings the RMS of the non-silent samples to 0.2, never more than eightfold.
        // Example: an RMS of 0.05 gives a gain of 4. An all-quiet track returns untouched instead
        // of dividing by zero.
        float gain = (float)Math.Min(8.0, 0.2 / Math.Sqrt(sum / count));
        for (int i = 0; i < samples.Length; i++)
        {
            float v = samples[i] * gain, a = Math.Abs(v);
            // Above 0.7 the tanh curve approaches 0.97 but never reaches it, so a boosted peak
            // cannot hit full scale. The sign is restored afterwards.
            samples[i] = a <= 0.7f ? v : (v < 0 ? -1 : 1) * (0.7f + 0.27f * (float)Math.Tanh((a - 0.7f) / 0.27f));
        }
    }

    public static readonly IReadOnlyList<NarrationVoice> Voices =
    [
        new("XrExE9yKIg1WjnnlVkGX", "Matilda", "Warm, confident — polished and versatile"),
        new("21m00Tcm4TlvDq8ikWAM", "Rachel", "Calm, clear — smooth and authoritative"),
        new("onwK4e9ZLuTAKqWW03F9", "Daniel", "Polished — broadcast and advertising tone"),
        new("TxGEqnHWrfWFTfGW9XjX", "Josh", "Friendly, conversational — natural"),
        new("pNInz6obpgDQGcFmaJgB", "Adam", "Deep, dramatic — cinematic"),
    ];

    /// <summary>Mono 16-bit PCM at the soundtrack's rate, as a WAV file.</summary>
    public static byte[] Wav(float[] samples, int rate = Rate)
    {
        // The stream is sized up front for the 44-byte header plus 2 bytes per sample.
        var ms = new MemoryStream(44 + samples.Length * 2);
        using var writer = new BinaryWriter(ms);
        writer.Write("RIFF"u8);
        // The RIFF size counts everything after this field: the 36 remaining header bytes plus 2
        // bytes per sample.
        writer.Write(36 + samples.Length * 2);
        writer.Write("WAVE"u8);
        writer.Write("fmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(rate);
        // Byte rate is rate × 1 channel × 2 bytes, and block align (next but one) is 2 bytes per
        // frame. These must agree with the mono 16-bit fields.
        writer.Write(rate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(samples.Length * 2);
        foreach (float f in samples)
            writer.Write((short)Math.Clamp((int)Math.Round(f * 32767), short.MinValue, short.MaxValue));
        return ms.ToArray();
    }

    /// <summary>Joins the decoded lines into one soundtrack of <paramref name="length"/> seconds, each at its start. Anything pasted over
    /// the end is dropped, as is a clip with less than a tenth of a second left; the room left over is silence.</summary>
    public static float[] Join(IReadOnlyList<(float[] Samples, double Start)> clips, double length)
    {
        // A zero or negative length still yields a one-sample track, so Normalize and Wav get a
        // non-empty array.
        int n = (int)(length * Rate);
        var track = new float[Math.Max(1, n)];
        foreach (var (samples, start) in clips)
        {
            int at = (int)(start * Rate);
            if (at >= track.Length) continue;
            // A clip is cut at the track's end. If fewer than 4800 samples (0.1 s) would remain,
            // the clip is skipped entirely rather than copied as a fragment.
            int count = Math.Min(samples.Length, track.Length - at);
            if (count >= 0.1 * Rate) Array.Copy(samples, 0, track, at, count);
        }
        // Levelling runs after every clip is placed, so one gain applies to the whole soundtrack.
        Normalize(track);
        return track;
    }
}
