using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Alletra.Core;

namespace Alletra.App.Film.Testing;

/// <summary>A scripted IClaude for the storyboard → author → fix loop. Scenarios (sent as the prompt):
/// "ok" (a good film), "throws" (a broken first attempt), "badjson" (a broken first attempt, then a fix
/// that comes back as prose), "hang" (a first attempt that never returns), "layout" (a first attempt with
/// its headline out of frame), "slow" (every reply after 30 seconds), "credits" (writing is denied),
/// "vo-junk" and "vo-long" (voiceover), "revise-incomplete", "boards" (the agent writes board scenes),
/// "bespoke-*" and "design-*" (passed on to the bespoke and design fakes).</summary>
internal sealed class FilmFakeClaude : IClaude
{
    private string scenario;
    private readonly FilmFakeBespoke bespoke;
    private readonly FilmFakeDesigner designer;
    private int agentTurn;      // the agent path's script, one tool per turn
    private double agentLength;
    private bool wroteAgain;
    private bool brokenOnce;
    private List<string> scenes;

    public FilmFakeClaude(string scenario = "ok")
    {
        this.scenario = scenario;
        Calls = new();
        // The per-scene path's fakes, chosen by this fake's scenario (bespoke-*, design-*).
        bespoke = new FilmFakeBespoke(scenario.StartsWith("bespoke-", StringComparison.Ordinal) ? scenario[8..] : "ok");
        designer = new FilmFakeDesigner(scenario.StartsWith("design-", StringComparison.Ordinal) ? scenario[7..] : "ok");
        agentLength = -1;
        scenes = new();
    }
    public List<(string Purpose, int Messages)> Calls { get; }
    public FilmFakeBespoke Bespoke => bespoke;
    public FilmFakeDesigner Designer => designer;

    public Task<ClaudeReply> CompleteAsync(ClaudeRequest request, CancellationToken cancel = default)
    {
        cancel.ThrowIfCancellationRequested();
        // The lock keeps the call log consistent when several requests run at once. A cancelled
        // request is never recorded, because the cancel check comes first.
        lock (Calls) Calls.Add((request.Purpose, request.Messages.Count));
        // "credits" is not a script, it is a state the user is in: a Studio on zero credits sends no prompt
        // that should ever be served, so every writing attempt comes back denied, and what the screen must
        // do with that is what the balance tests watch.
        if (scenario == "credits"
            && request.Purpose is "writeFilm" or "filmAgent")
            throw new ClaudeFailure("You're out of Alletra credits.", ClaudeErrorKind.CreditExhausted,
                402);
        // The 30-second delay honours the token, so a cancelled slow call ends with a cancellation
        // instead of a reply.
        if (scenario == "slow") return SlowAsync(request, cancel);
        return Task.FromResult(Answer(request));
    }

    private async Task<ClaudeReply> SlowAsync(ClaudeRequest request, CancellationToken cancel)
    {
        await Task.Delay(TimeSpan.FromSeconds(30), cancel);
        return Answer(request);
    }

    // The stream is built from CompleteAsync's answer: a single ClaudeDone.
    public async IAsyncEnumerable<ClaudeStreamItem> StreamAsync(ClaudeRequest request,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancel = default)
    {
        // Any failure from CompleteAsync, such as the credits denial, surfaces when the stream is
        // first read, before anything is yielded.
        var reply = await CompleteAsync(request, cancel);
        yield return new ClaudeDone(reply);
    }

    private static ClaudeReply Text(string text) => new()
    {
        Content = [new JsonObject { ["type"] = "text", ["text"] = text }],
        StopReason = "end_turn"
    };

    private static ClaudeReply Tool(string name, JsonObject input) => new()
    {
        Content = [new JsonObject
        {
            // Each tool call gets a fresh six-hex-digit id, so replies to separate calls never
            // share an id.
            ["type"] = "tool_use", ["id"] = "t" + Guid.NewGuid().ToString("N")[..6], ["name"] = name, ["input"] = input
        }],
        StopReason = "tool_use"
    };

    /// <summary>
    /// Every regex below runs on the messages serialized as JSON. Newlines and quotes in the prompt
    /// therefore appear escaped, as a backslash followed by n or a quote.
    /// </summary>
    private static string AllText(ClaudeRequest r) => r.Messages.ToJsonString();

    private ClaudeReply Answer(ClaudeRequest request)
    {
        var all = AllText(request);
        switch (request.Purpose)
        {
            case "storyboard":
            {
                // This check has no dash, so any scenario starting with "bespoke" adds the DESIGN
                // row to the storyboard.
                var design = scenario.StartsWith("bespoke", StringComparison.Ordinal)
                    ? "DESIGN: cad-viewport — Change one dimension and the whole part rebuilds — product — none\n"
                    : "";
                return Text("Style sheet\n- look: dark premium\n\n"
                    + "| t | dur | text | asset |\n"
                    + "|---|---|---|---|\n"
                    + "| 0.0 | 4 beats | Edit at the speed of thought | type only |\n"
                    + "| 4.0 | 8 beats | Meet Alletra | type only |\n"
                    + design);
            }

            case "bespokeDesign": return Text(bespoke.Design(all));
            case "bespokeCritic": return Text(bespoke.Critic(all));

            case "voiceover":
            {
                // Three scripts: a good one, one that runs long (vo-long), and a reply that is no
                // script at all (vo-junk).
                if (scenario == "vo-junk")
                    return Text("I would love to narrate but here is a poem instead.");
                // A prompt carrying "FIX:" is treated as the retry, so vo-long returns a
                // normal-length script on its second pass.
                var retry = all.Contains("FIX:", StringComparison.Ordinal);
                var lines = new (string text, string[] keywords, double pause, string tone)[]
                {
                    ("Every demo starts with a recording.", new[] { "Every demo" }, 0.6, "urgent"),
                    ("That's why we built Alletra.", new[] { "Alletra" }, 0.5, "confident"),
                    ("Meet Alletra for Windows, the editor that zooms where you click.", new[] { "zooms where you click" }, 0.6, "dramatic"),
                    ("Every click becomes a smooth zoom that follows your cursor.", new[] { "smooth zoom" }, 0.3, "confident"),
                    ("Captions, music and titles arrive on their own.", new[] { "captions" }, 0.3, "warm"),
                    ("Faster edits. Cleaner demos. Better launches.",
                        new[] { "Faster edits" }, 0.6, "warm"),
                    ("Alletra. Make it look edited.", new[] { "Alletra" }, 0.7, "dramatic")
                };
                // vo-long triples the seven lines on the first pass: the reply runs long, which drives
                // the length rule's retry exactly like any other overrun.
                if (scenario == "vo-long" && !retry) lines = lines.Concat(lines).Concat(lines).ToArray();
                var board = new JsonObject
                {
                    ["lines"] = new JsonArray(lines.Select(l => (JsonNode)new JsonObject
                    {
                        ["text"] = l.text,
                        ["keywords"] = new JsonArray(l.keywords.Select(k => (JsonNode)k).ToArray()),
                        ["pause"] = l.pause,
                        ["emotion"] = l.tone
                    }).ToArray())
                };
                // The script comes back inside a json code fence, as a real reply would carry it.
                return Text("```json\n" + board.ToJsonString() + "\n```");
            }

            case "writeFilm":
            {
                // Until a fix has been asked for, the first attempt follows the scenario; after that
                // every write is a good film.
                var length = Length(all);
                var first = !brokenOnce ? First(all) : Film(length, Name(all), "Alletra for Windows");
                return Text("```js\n" + first + "\n```");
            }

            case "reviseFix": case "fix":
            {
                // Any fix request marks the first attempt as spent. From then on writeFilm returns
                // a good film whatever the scenario.
                brokenOnce = true;
                // "badjson" answers the first fix with prose instead of code: the loop must report it and carry on.
                if (scenario == "badjson" && !fixedBad) { fixedBad = true; return Text("I fixed it, trust me."); }
                var code = CodeIn(all);
                // The fix keeps the length written in the film's own header rather than what the
                // prompt asks for.
                return Text("```js\n" + Film(LengthFromCode(code), Name(all), "Alletra for Windows") + "\n```");
            }

            case "critique":
                return Text("```js\n" + CodeIn(all) + "\n```");

            case "designCritic":
                return Text("```json\n" + "{\"scores\":{\"one_idea\":3,\"focal\":3,\"brand\":2,\"believable\":3,"
                    + "\"reduction\":2,\"craft\":3,\"legible\":3,\"distinct\":2,\"continuity\":2,\"consistency\":3},"
                    + "\"fixes\":[{\"t\":1.2,\"items\":[\"focal\"],\"fix\":\"push in on the headline\"}]}\n```");

            case "poster":
                return Text("{\"frame\": 1, \"caption\": \"Alletra is on Windows. Edit your screen recordings "
                    + "like a studio would.\"}");

            // The director's verdict on a finished pass: it holds up, with one note.
            case "filmReview":
                return Text("```json\n{\"holdsUp\": true, \"engagement\": 8, \"craft\": 8, \"notes\": "
                    + "[\"Hold the close one beat longer.\"]}\n```");

            case "revise":
                return ReviseReply(request, all);

            case "filmAgent":
                return Agent(request, all);

            case "designAgent":
                return designer.Next(request);

            case "storyboardReview":
                return designer.Review();

            case "designBoardCritic":
                return Text("```json\n{\"scores\":{\"one_idea\":3,\"focal\":3,\"real\":2,\"system\":3,"
                    + "\"reduction\":3,\"craft\":3,\"legible\":3,\"composition\":3,\"motion\":2,\"gold\":2},"
                    + "\"fixes\":[\"Dim the sidebar.\"],\"verdict\":\"Ships.\"}\n```");

            default:
                return Text("ok");
        }
    }

    private static double Length(string all)
    {
        // A prompt with no "exactly Ns" gets 24s. Parsing uses the invariant culture so a decimal
        // point parses the same under any locale.
        var m = Regex.Match(all, "exactly (\\d+(?:\\.\\d+)?)s");
        return m.Success ? double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 24;
    }

    // The length header of a film the fake wrote itself — the revise round must keep the clock whatever
    // length the product brief asked for.
    private static double LengthFromCode(string code)
    {
        // This reads the header that Film and BoardFilm write, and that the "hang" attempt also
        // carries. Without one it falls back to 24s.
        var m = Regex.Match(code, @"/\* length ([\d.]+) \*/");
        return m.Success
            ? double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)
            : 24;
    }

    // The product named in the prompt, else Alletra.
    private static string Name(string all) =>
        Regex.Match(all, @"Product: ([^\\ ]+)") is { Success: true } p ? p.Groups[1].Value : "Alletra";

    private static string CodeIn(string all)
    {
        // The prompt embeds the code as a JSON string.
        var m = Regex.Match(all, @"```js\\n(.*?)\\n```", RegexOptions.Singleline);
        return m.Success
            ? JsonSerializer.Deserialize<string>("\"" + m.Groups[1].Value + "\"") ?? ""
            : Film(24, "Alletra", "x");
    }

    /// <summary>A small, valid five-scene film of the given length; <paramref name="headline"/> is the
    /// closing scene's line.</summary>
    public static string Film(double total, string product, string headline)
    {
        // Each of the first four scenes gets a fixed share of the total, rounded to hundredths.
        // The fifth takes whatever is left, so the durations add up exactly to the length in the
        // header. For 24s: 5.28, 4.80, 4.80, 4.80, then 24 − 19.68 = 4.32.
        var ds = new[] { .22, .20, .20, .20 }.Select(p => Math.Round(total * p, 2)).ToList();
        ds.Add(Math.Round(total - ds.Sum(), 2));
        string Scene(int i, string id, string text, string sub, string transition, string extra = "") =>
            $$"""
            M.scene({ id: "{{id}}", duration: {{ds[i].ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}}, transition: "{{transition}}", bg: "{{(i % 2 == 0 ? "aurora" : "horizon")}}" }, (s) => {
              const h = M.h("div", { class: "line", style: { position: "absolute", left: "160px", right: "160px", top: "330px", fontSize: "120px", fontWeight: "800", color: "white", textAlign: "center", opacity: 0 }, html: M.markup("{{text}}") });
              const p = M.h("div", { style: { position: "absolute", left: "160px", right: "160px", top: "560px", fontSize: "44px", color: "rgba(255,255,255,.7)", textAlign: "center", opacity: 0 } }, "{{sub}}");
              s.world.append(h, p);
              s.add(h, { opacity: [0, 1], translateY: [60, 0], dur: 0.8 }, 0.15);
              s.add(p, { opacity: [0, 1], translateY: [30, 0], dur: 0.7 }, 0.5);
              s.camera({ scale: 1.05 }, 0, {{ds[i].ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}}, "glide");
              {{extra}}
            });
            """;
        return ("/* length " + total.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " */\n" +
            string.Join("\n", [
            Scene(0, "hook", "Edit at the speed of [thought.]", product, "cut", "s.sfx(0.1, \"whoosh\");"),
            Scene(1, "feature-one", "Auto zoom that [follows you]", "Every click, framed for you", "push"),
            Scene(2, "feature-two", "Captions in [one click]", "On-device, nothing uploaded", "blur", "s.sfx(0.1, \"pop\");"),
            Scene(3, "stomp", "Record. [Zoom.] Ship.", "Edit like a studio", "cut", "s.sfx(0.05, \"impact\");"),
            Scene(4, "end", headline, "product.example", "fade", "s.sfx(0.1, \"click\");")
        ]));
    }

    /// <summary>The same five beats with the two feature scenes as boards; the hook, the stomp and the
    /// end stay type.</summary>
    public static string BoardFilm(double total, string product, string headline)
    {
        // Same remainder rule with board-heavy shares. For 24s: 4.80, 6.00, 6.00, 3.60, then 24 −
        // 20.40 = 3.60.
        var ds = new[] { .20, .25, .25, .15 }.Select(p => Math.Round(total * p, 2)).ToList();
        ds.Add(Math.Round(total - ds.Sum(), 2));
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        string Scene(int i, string id, string text, string sub, string transition, string extra = "") =>
            $$"""
            M.scene({ id: "{{id}}", duration: {{ds[i].ToString("0.00", inv)}}, transition: "{{transition}}", bg: "aurora" }, (s) => {
              const h = M.h("div", { style: { position: "absolute", left: "160px", right: "160px", top: "330px", fontSize: "120px", fontWeight: "800", color: "white", textAlign: "center", opacity: 0 }, html: M.markup("{{text}}") });
              const p = M.h("div", { style: { position: "absolute", left: "160px", right: "160px", top: "560px", fontSize: "44px", color: "rgba(255,255,255,.7)", textAlign: "center", opacity: 0 } }, "{{sub}}");
              s.world.append(h, p);
              s.add(h, { opacity: [0, 1], translateY: [60, 0], dur: 0.8 }, 0.15);
              s.add(p, { opacity: [0, 1], translateY: [30, 0], dur: 0.7 }, 0.5);
              {{extra}}
            });
            """;
        string Board(int i, string id, string claim) =>
            $$"""
            M.scene({ id: "{{id}}", duration: {{ds[i].ToString("0.00", inv)}}, transition: "cut", bg: "none" }, (s) => {
              const b = M.board(s, "{{id}}", { at: 0.1, times: [1.2], dur: 0.8, ease: "glide" });
              s.sfx(1.2, "pop");
            });
            """;
        string[] scenes =
        [
            Scene(0, "hook", "Edit at the speed of [thought.]", product, "cut", "s.sfx(0.1, \"whoosh\");"),
            Board(1, "auto-zoom", "Auto zoom follows your cursor"),
            Board(2, "captions", "Captions in one click"),
            Scene(3, "stomp", "Record. [Zoom.] Ship.", "Edit like a studio", "cut", "s.sfx(0.05, \"impact\");"),
            Scene(4, "end", headline, "product.example", "fade", "s.sfx(0.1, \"click\");")
        ];
        return ("/* length " + total.ToString("0.00", inv) + " */\n")
               + string.Join('\n', scenes);
    }

    /// <summary>
    /// The film itself is valid, and the failure comes only from the undefined call appended at the
    /// end.
    /// </summary>
    private static string Broken(string all) => Film(Length(all), "Alletra", "x") + "\nthisFunctionDoesNotExist();";

    private bool fixedBad;
    private string First(string all) => scenario switch
    {
        "throws" or "badjson" => Broken(all),             // first attempt fails its check
        "hang" => "/* length " + Length(all).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                  + " */\nwhile (true) {}",               // a timeline function that never returns
        "layout" => Film(Length(all), "Alletra", "Alletra for Windows").Replace(
            "left: \"160px\", right: \"160px\", top: \"330px\"",
            "left: \"-900px\", right: \"1900px\", top: \"330px\""),      // the headline placed out of frame
        _ => Film(Length(all), Name(all), "Alletra for Windows"),
    };

    private ClaudeReply ReviseReply(ClaudeRequest request, string all)
    {
        var current = CodeIn(all);
        if (scenario == "revise-incomplete")
            return Text("```js\nM.scene({id:'a'});\n```");
        // "…Refine this film. The maker wants: "announce it"." — make a concrete edit.
        var quoted = Regex.Match(all, @"(?:“|\u201C)(.+?)(?:”|\u201D)");
        var wanted = quoted.Success ? quoted.Groups[1].Value : "Changed";
        // The headline is whatever follows "say" at the end of the quoted request, with dots,
        // quotes and spaces trimmed. Anything else becomes "Changed".
        var headline = Regex.Match(wanted, @"say (.+)$") is { Success: true } s
            ? s.Groups[1].Value.Trim('.', '"', ' ')
            : "Changed";
        // Only the first markup call is replaced, which is the hook scene's headline. The count of
        // 1 keeps the other scenes unchanged.
        var code = new Regex("M\\.markup\\(\"[^\"]*\"\\)").Replace(current,
            $"M.markup(\"{headline}\")", 1);         // first marked word only
        if (all.Contains("Return ONLY the scenes you change"))
        {
            // Only the hook scene comes back.
            var scene = Regex.Match(code, @"M\.scene\(\{ id: ""hook"".*?\n\}\);", RegexOptions.Singleline);
            if (scene.Success) return Text("```js\n" + scene.Value + "\n```");
        }
        return Text("```js\n" + code + "\n```");
    }

    /// <summary>The agent's next tool: a shot list, the film, a check; then the film again whenever a new
    /// length is asked for (and a check after it), frames for the cuts, the whole film and each scene the
    /// prompt lists, a check once more after a creative review, and DONE.</summary>
    private ClaudeReply Agent(ClaudeRequest request, string all)
    {
        // The turn counter advances on every agent call, including the later frames and check
        // turns. Turns 0 to 2 are therefore only ever the opening script.
        var turn = agentTurn++;
        var length = Length(all);
        switch (turn)
        {
            case 0: return Tool("write_file", new JsonObject { ["path"] = "shots.md", ["content"] = "| t | text |\n|---|---|\n| 0 | hook |\n" });
            case 1: return Tool("write_file", new JsonObject { ["path"] = "film.js",
                ["content"] = scenario == "boards" ? BoardFilm(length, "Alletra", "Alletra for Windows") : Film(length, "Alletra", "Alletra for Windows") });
            case 2: return Tool("check", new JsonObject());
        }

        // A new length asked for: write the film again at it, and check it next turn.
        if (agentLength < 0) agentLength = length;
        // Unlike Length, this needs a decimal point and also accepts "target". The last match
        // wins, so the newest request in the conversation decides the length.
        var asked = Regex.Matches(all, @"(?:target|exactly) (\d+\.\d+) ?s");
        if (asked.Count > 0
            && double.TryParse(asked[^1].Groups[1].Value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var n)
            && Math.Abs(n - agentLength) > 0.1)
        {
            agentLength = n;
            wroteAgain = true;
            return Tool("write_file", new JsonObject { ["path"] = "film.js",
                ["content"] = scenario == "boards" ? BoardFilm(n, "Alletra", "Alletra for Windows") : Film(n, "Alletra", "Alletra for Windows") });
        }
        if (wroteAgain)
        {
            wroteAgain = false;
            return Tool("check", new JsonObject());
        }
        // Frames for the cuts, the whole film, then each scene the prompt lists, once each.
        if (scenes.Count == 0)
            scenes = Regex.Matches(all, @"\\n  ([a-z0-9-]+)  \d").Select(m => m.Groups[1].Value).Distinct().ToList();
        // Frames already asked for are read back from earlier tool inputs in the conversation.
        // Each spec is requested once, in the order cuts, all, then each scene.
        var spec = Regex.Matches(all, "\"spec\":\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToHashSet();
        if (!spec.Contains("cuts")) return Tool("frames", new JsonObject { ["spec"] = "cuts" })!;
        if (!spec.Contains("all")) return Tool("frames", new JsonObject { ["spec"] = "all" })!;
        foreach (var id in scenes)
            if (!spec.Contains("scene:" + id)) return Tool("frames", new JsonObject { ["spec"] = "scene:" + id })!;
        // A post-review check is sent only while no check call appears in the conversation, before
        // turn 80, and on alternating calls. Otherwise the agent finishes with DONE.
        if (all.Contains("CREATIVE REVIEW") && !all.Contains("\"name\":\"check\"", StringComparison.Ordinal)
            && turn < 80 && agentTurn % 2 == 0)
            return Tool("check", new JsonObject());       // the revised film once more, before shipping
        return Text("DONE");
    }
}
