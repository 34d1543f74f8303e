using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Alletra.Core;

namespace Alletra.App.Film.Testing;

/// <summary>A scripted conversation for the designer. The plan is fixed (a
/// hero shot and a supporting shot). The options pick how the designer behaves:
/// a well-crafted worktable, a board that throws, a board that never fills the
/// canvas, or a designer that gives up at the plan.</summary>
sealed class FilmFakeDesigner
{
    public static readonly string[] Ids = { "auto-zoom", "captions" };
    string scenario;

    public FilmFakeDesigner(string scenario)
    {
        this.scenario = scenario;
    }

    readonly Queue<Func<ClaudeReply>> queue = new Queue<Func<ClaudeReply>>();
    readonly Dictionary<string, int> renders = new Dictionary<string, int>();
    bool started, signedOff, designing;
    int boardsAsked;
    public int StoryboardRounds;

    static ClaudeReply Text(string text) => new()
    {
        Content = new List<JsonObject>
        {
            new JsonObject(default(JsonNodeOptions?))
                { ["type"] = "text", ["text"] = text },
        },
        StopReason = "end_turn",
    };

    static ClaudeReply Tool(string name, JsonObject input) => new()
    {
        Content = new List<JsonObject>
        {
            new JsonObject(default(JsonNodeOptions?))
            {
                ["type"] = "tool_use",
                ["id"] = "t" + Guid.NewGuid().ToString("N")[..6],
                ["name"] = name,
                ["input"] = input,
            },
        },
        StopReason = "tool_use",
    };

    static ClaudeReply Write(string path, string content) =>
        Tool("write_file", new JsonObject(default(JsonNodeOptions?)) { ["path"] = path, ["content"] = content });

    static ClaudeReply Render(string id) =>
        Tool("render", new JsonObject(default(JsonNodeOptions?)) { ["shot"] = id });

    static ClaudeReply Edit(string path, string old, string replacement) =>
        Tool("edit_file",
            new JsonObject(default(JsonNodeOptions?)) { ["path"] = path, ["old"] = old, ["new"] = replacement });

    static string LastUserText(ClaudeRequest request)
    {
        for (int i = request.Messages.Count - 1; i >= 0; i--)
        {
            if (request.Messages[i]?["role"]?.GetValue<string>() != "user") continue;
            if (request.Messages[i]["content"] is JsonArray arr)
            {
                return string.Join("\n",
                    arr.OfType<JsonObject>().Where(b => b["type"]?.GetValue<string>() == "text")
                       .Select(b => b["text"]?.GetValue<string>() ?? ""));
            }
            return request.Messages[i]["content"]?.ToString() ?? "";
        }
        return "";
    }

    /// <summary>The plan has two shots: a hero feature and a supporting one.
    /// `revised` adds the turn so the storyboard review has a fix to ask for.</summary>
    string PlanJson(bool revised) =>
        "{\"title\":\"Alletra 2.0 launch\",\"shots\":[\r\n" +
        "  {\"id\":\"auto-zoom\",\"title\":\"Auto zoom\",\"beat\":\"Auto zoom follows your cursor\",\"claim\":\"Auto zoom follows your cursor\",\"kind\":\"product\",\"screens\":[\"screen.png\"],\"region\":\"the preview\",\"focal\":\"card\",\"density\":2,\r\n" +
        "   \"states\":[{\"name\":\"start\",\"shows\":\"the whole window\"},{\"name\":\"end\",\"shows\":\"the preview filled\"}],\"motion\":\"push in on the click\",\"effect\":\"push\",\"effectWhy\":\"the claim is a move\",\"text\":{\"copy\":\"Auto zoom follows your cursor\",\"place\":\"none\"},\"why\":\"" + (revised ? "the turn" : "the hero feature") + "\"},\r\n" +
        "  {\"id\":\"captions\",\"title\":\"Captions\",\"beat\":\"Captions in one click\",\"claim\":\"Captions in one click\",\"kind\":\"product\",\"screens\":[\"screen.png\"],\"region\":\"the captions panel\",\"focal\":\"card\",\"density\":2,\r\n" +
        "   \"states\":[{\"name\":\"start\",\"shows\":\"the whole window\"},{\"name\":\"end\",\"shows\":\"captions on\"}],\"motion\":\"swap\",\"effect\":\"swap\",\"effectWhy\":\"on\",\"text\":{\"copy\":\"Captions in one click\",\"place\":\"none\"},\"why\":\"proof\"}\r\n" +
        "],\"typeOnly\":[{\"beat\":\"Edit like a studio\",\"note\":\"kinetic type\"}]}";

    /// <summary>A real board: a product window with state framing. `marker`
    /// versions the source so a re-render is visibly different; `throws` leaves
    /// a broken reference for the self-correction pass; `cramped` renders the
    /// window small in its 1920px frame.</summary>
    static string Board(string id, string claim, string marker, bool throws, bool cramped)
    {
        return $@"{marker}
function draw(S, world, stage, over) {{
  {(throws ? "undefinedFunction();" : "")}
  stage.style.background = ""#0b0d12"";
  const end = S === ""end"";
  const w = {(cramped ? "1100" : "end ? 1500 : 1380")}, h = {(cramped ? "420" : "end ? 820 : 760")}, x = (1920 - w) / 2, y = (1080 - h) / 2;
  world.innerHTML =
    `<div data-node=""win"" data-window style=""position:absolute;left:${{x}}px;top:${{y}}px;width:${{w}}px;height:${{h}}px;background:#151922;border-radius:28px;box-shadow:0 30px 80px rgba(0,0,0,.5)"">` +
    `<div data-node=""bar"" style=""position:absolute;left:0;top:0;width:${{w}}px;height:64px;background:#1b212c;border-radius:28px 28px 0 0""></div>` +
    `<div data-node=""side"" style=""position:absolute;left:24px;top:88px;width:260px;height:${{h - 112}}px;background:#1b212c;border-radius:18px""><div style=""position:absolute;left:24px;top:24px;font:600 24px sans-serif;color:#cdd5e3"">Projects</div></div>` +
    `<div data-node=""card"" data-focal style=""position:absolute;left:316px;top:88px;width:${{w - 340}}px;height:${{h - 112}}px;background:#2F7BFF;border-radius:18px"">` +
      `<div style=""position:absolute;left:40px;top:34px;font:700 44px sans-serif;color:#fff"">{claim}</div>` +
      `<div data-node=""chip1"" style=""position:absolute;left:40px;top:120px;width:260px;height:56px;background:#1d56c9;border-radius:14px""><div style=""position:absolute;left:18px;top:12px;font:600 26px sans-serif;color:#fff"">Cursor</div></div>` +
      `<div data-node=""chip2"" style=""position:absolute;left:330px;top:120px;width:260px;height:56px;background:#1d56c9;border-radius:14px""><div style=""position:absolute;left:18px;top:12px;font:600 26px sans-serif;color:#fff"">Zoom</div></div>` +
      `<div data-node=""cursor"" style=""position:absolute;left:${{end ? 520 : 140}}px;top:${{end ? 190 : 260}}px;width:28px;height:28px;background:#fff;border-radius:14px""></div>` +
    `</div></div>`;
}}";
    }

    public ClaudeReply Next(ClaudeRequest request)
    {
        if (scenario == "never")
            return Text("I can't plan this film.");

        string last = LastUserText(request);

        if (last.Contains("plan.json is missing or unreadable", StringComparison.Ordinal))
        {
            // The track's own safety net: the model forgot its deliverable.
            this.queue.Clear();
            this.queue.Enqueue(() => Write("plan.json", PlanJson(false)));
            this.queue.Enqueue(() => Text("PLANNED"));
            if (!DirectorFlagsStoryboardOn) BeginDesigning();
        }
        else if (last.Contains("STORYBOARD REVIEW", StringComparison.Ordinal) &&
            last.Contains("NOT signed off", StringComparison.Ordinal))
        {
            // The review asked for a revision: revise, then hold again.
            this.queue.Clear();
            this.queue.Enqueue(() => Write("plan.json", PlanJson(true)));
            this.queue.Enqueue(() => Text("PLANNED"));
        }
        else if (last.Contains("STORYBOARD SIGNED OFF", StringComparison.Ordinal))
        {
            this.signedOff = true;
            this.queue.Clear();
            BeginDesigning();
        }
        else if (last.Contains("NOT FINISHED", StringComparison.Ordinal))
        {
            this.queue.Clear();
            foreach (global::System.Text.RegularExpressions.Match m in global::System.Text.RegularExpressions.Regex.Matches(
                last, @"^- ([a-z0-9-]+):", global::System.Text.RegularExpressions.RegexOptions.Multiline))
            {
                string id = m.Groups[1].Value;
                if (!Ids.Contains(id)) continue;
                int round = renders.GetValueOrDefault(id) + 1;
                this.queue.Enqueue(() => Edit("shot-" + id + ".js", $"/*v{round - 1}*/", $"/*v{round}*/"));
                this.queue.Enqueue(() => { this.renders[id] = round; return Render(id); });
            }
            if (last.Contains("gold-review.md", StringComparison.Ordinal))
                this.queue.Enqueue(() => Write("gold-review.md", GoldReview()));
            this.queue.Enqueue(() => Text("DONE"));
        }

        if (!this.started)
        {
            this.started = true;
            Start();
        }

        if (this.queue.Count == 0)
        {
            // Between turns (the storyboard hold) the plan step idles on PLANNED.
            return Text(this.designing ? "DONE" : "PLANNED");
        }
        return this.queue.Dequeue()();
    }

    void Start()
    {
        this.queue.Enqueue(() => Write("understanding.md", "# Understanding\nAlletra is a screen recorder that edits itself: auto zoom, captions, a studio look.\n"));
        this.queue.Enqueue(() => Write("direction.md", "# Motion language\nSnappy, dark, one accent. Pushes land on the beat.\n"));
        this.queue.Enqueue(() => Write("direction.json", "{\"stage\":{\"backgrounds\":[{\"name\":\"night\"}]},\"signature\":{\"name\":\"snap\"},\"typeMotion\":{\"vocabulary\":[\"kinetic reveal\",\"scale snap\"]},\"showpiece\":{\"form\":\"concept\",\"whyNot3D\":\"a 2D product\"}}"));

        if (scenario == "noplan")
        {
            // The reply that would have been the plan turns out to be idle
            // chatter, and the model never writes the plan.
            this.queue.Enqueue(() => Text("I could not plan this."));
            return;
        }
        if (scenario == "badjson")
        {
            // The model writes the file but not valid JSON.
            this.queue.Enqueue(() => Write("plan.json", "{ this is not json"));
            this.queue.Enqueue(() => Text("PLANNED"));
            return;
        }

        this.queue.Enqueue(() => Write("plan.json", PlanJson(false)));
        this.queue.Enqueue(() => Text("PLANNED"));

        if (!DirectorFlagsStoryboardOn)
            BeginDesigning();
    }

    /// <summary>Whether the storyboard review round is on. Without it the
    /// scripted conversation goes straight from the plan to the boards.</summary>
    static bool DirectorFlagsStoryboardOn => Alletra.Core.Film.DirectorFlags.ShowcaseStoryboardReview;

    void BeginDesigning()
    {
        this.designing = true;
        void plusBoards()
        {
            this.queue.Enqueue(() => Write("system.css", ".stage{background:#0b0d12}\n"));
            this.queue.Enqueue(() => Write("system.js", System));
        }
        plusBoards();
        foreach (var id in Ids)
        {
            string claim = id == "auto-zoom" ? "Auto zoom follows your cursor" : "Captions in one click";
            bool throws = scenario == "broken" && id == "captions";
            bool cramped = scenario == "cramped" && id == "auto-zoom";
            this.queue.Enqueue(() => {
                this.boardsAsked++;
                this.renders[id] = 1;
                return Write("shot-" + id + ".js", Board(id, claim, "/*v0*/", throws, cramped));
            });
            this.queue.Enqueue(() => Render(id));
            this.queue.Enqueue(() => Write("shot-" + id + ".js", Board(id, claim, "/*v1*/", false, false)));
            this.queue.Enqueue(() => Render(id));
            this.queue.Enqueue(() => Edit("shot-" + id + ".js", "/*v1*/", "/*v2*/"));
            this.queue.Enqueue(() => Render(id));
        }
        this.queue.Enqueue(() => Write("gold-review.md", GoldReview()));
        this.queue.Enqueue(() => Text("DONE"));
    }

    static string GoldReview() =>
        string.Join("\n\n", Ids.Select(id => "## " + id + "\nThe board matches the gold in scale (the window fills ~78% of the frame), legibility (every line ≥ 24 px) and focal light (one accent card). I tightened the framing and dimmed the sidebar after the second render.\n"));

    const string System = "function logo(){return '';}\n";

    /// <summary>Scripted storyboard review: the first round declines and names
    /// the fix, every later round approves.</summary>
    public ClaudeReply Review()
    {
        this.StoryboardRounds++;
        return this.StoryboardRounds == 1
            ? Text("{\"approved\": false, \"scores\": {\"story\": 7, \"proof\": 8, \"rhythm\": 8, \"energy\": 6, \"wow\": 7, \"clarity\": 9}, \"notes\": [\"Make the auto-zoom shot the turn: open on the problem, then the push.\", \"The captions shot needs a bigger payoff.\"]}")
            : Text("{\"approved\": true, \"scores\": {\"story\": 9, \"proof\": 9, \"rhythm\": 8, \"energy\": 9, \"wow\": 8, \"clarity\": 9}, \"notes\": [\"Hold the close a beat longer.\"]}");
    }
}

/// <summary>The design pass turns the plan into a held, readable worktable.
/// Two shots, each with a start and an end state, a direction with one
/// accent, and a board for each with a claim you can read at a glance.</summary>
sealed class FilmFakeDesignPass : IDesignPass
{
    public Task<DesignPassResult> Run(DesignPassInput input, Action<string> progress, System.Threading.CancellationToken cancel)
    {
        progress("Designing the shots…");
        string boards = System.IO.Path.Combine(input.Folder, "boards");
        System.IO.Directory.CreateDirectory(boards);
        System.IO.Directory.CreateDirectory(System.IO.Path.Combine(boards, "inputs", "site"));

        var js = new System.Text.StringBuilder();
        js.AppendLine("M.board.css(\".b-card{color:#fff}\");");
        foreach (var (id, claim) in new[] { ("auto-zoom", "Auto zoom follows your cursor"), ("captions", "Captions in one click") })
        {
            js.AppendLine($"M.board.define(\"{id}\", {{ claim: \"{claim}\", motion: \"push\", focal: \"card\", css: \"\", order: [\"start\", \"end\"], states: {{\r\n" +
                $"  start: {{ stage: \"\", stageStyle: \"background:#0b0d12\", world: \"{Card(560, 290, 800, 440, "#1a1f2b").Replace("\"", "\\\"")}\", worldStyle: \"\", camera: \"\", over: \"\" }},\r\n" +
                $"  end:   {{ stage: \"\", stageStyle: \"background:#0b0d12\", world: \"{Card(260, 150, 1400, 780, "#2F7BFF").Replace("\"", "\\\"")}\", worldStyle: \"\", camera: \"\", over: \"\" }} }} }});");
            System.IO.File.Copy(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Alletra-256.png"),
                System.IO.Path.Combine(boards, id + "-end.png"), true);
        }
        System.IO.File.WriteAllText(System.IO.Path.Combine(boards, "boards.js"), js.ToString());
        System.IO.File.WriteAllText(System.IO.Path.Combine(boards, "fonts.css"), "");
        System.IO.File.WriteAllText(System.IO.Path.Combine(boards, "plan.json"), "{\"shots\":[]}");
        System.IO.File.WriteAllText(System.IO.Path.Combine(boards, "direction.json"),
            "{\"stage\":{\"backgrounds\":[\"night\"]},\"signature\":\"snap\",\"showpiece\":{\"form\":\"concept\",\"whyNot3D\":\"a 2D product\"}}");
        System.IO.File.WriteAllText(System.IO.Path.Combine(boards, "direction.md"), "# Motion language\nSnappy, dark, one accent.\n");
        string list = "auto-zoom — Auto zoom follows your cursor (states start → end)\n" +
                      "captions — Captions in one click (states start → end)";
        System.IO.File.WriteAllText(System.IO.Path.Combine(boards, "list.txt"), list);
        return Task.FromResult(new DesignPassResult(list, 2, 0.10));
    }

    /// <summary>A card with a title, placed and coloured as given.</summary>
    internal static string Card(int left, int top, int w, int h, string colour) =>
        $"<div data-node='card' style='position:absolute;left:{left}px;top:{top}px;width:{w}px;height:{h}px;background:{colour};border-radius:28px;box-shadow:0 30px 80px rgba(0,0,0,.4)'><div data-node='title' style='position:absolute;left:40px;top:34px;font:700 44px sans-serif;color:#fff'>Auto zoom</div></div>";
}
