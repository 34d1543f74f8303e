using System.Text.Json;
using System.Text.Json.Nodes;
using Alletra.App.Claude;
using Alletra.Core;

namespace Alletra.App.AiCreate;

/// Deterministic stand-in for Claude. Modes: `fail:<message>` | `slow` | `junk`.
/// Records every request it answers as a `purpose: messages` line (at most 90 characters of the
/// messages) in `Calls` so the harness can assert the context the model was handed.
/// Never touches the network.
sealed class FakeAi : IClaude
{
    public string Mode { get; set; } = "";
    public readonly List<string> Calls = [];
    int designs;

    /// The active fake, for assertions; `request` records into this one.
    public static FakeAi? Active { get; private set; }

    /// Swap the seam in, and serve designer images deterministically too: always a valid PNG,
    /// so the Accept path is fully exercisable offline.
    /// `motionCode` overrides the canned motion answer, for exercising adoption against a
    /// deliberately broken body.
    public static void Install(string? motionCode = null)
    {
        // Replaces any earlier fake, so Calls starts empty on each install.
        Active = new FakeAi { MotionCode = motionCode };
        AiServices.TestClaude = Active;
        AiCreateModel.TestImages = prompt => Task.FromResult(Png());
    }

    /// The canned motion answer: unset yields a minimal placeholder scene.
    public string? MotionCode { get; init; }

    /// <summary>
    /// Clears every seam Install set, so later code reaches the real services again.
    /// </summary>
    public static void Uninstall()
    {
        Active = null;
        AiServices.TestClaude = null;
        AiCreateModel.TestImages = null;
    }

    public Task<ClaudeReply> CompleteAsync(ClaudeRequest request, CancellationToken cancel = default)
        => AnswerAsync(request, cancel);

    /// Yields the same canned reply as a single finished item.
    public async IAsyncEnumerable<ClaudeStreamItem> StreamAsync(
        ClaudeRequest request, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancel = default)
    {
        var reply = await AnswerAsync(request, cancel);
        yield return new ClaudeDone(reply);
    }

    async Task<ClaudeReply> AnswerAsync(ClaudeRequest request, CancellationToken cancel)
    {
        var asked = request.Messages.ToJsonString();
        // The lock guards against concurrent requests appending at once; only the first 90
        // characters of the messages JSON are kept.
        lock (Calls) Calls.Add($"{request.Purpose}: {(asked.Length <= 90 ? asked : asked[..90])}");
        // Failure is raised after recording, so a failed call still appears in Calls.
        if (Mode.StartsWith("fail:", StringComparison.Ordinal)) throw new InvalidOperationException(Mode[5..]);
        if (Mode == "slow") await Task.Delay(TimeSpan.FromSeconds(20), cancel);
        // Reached even outside slow mode, so a request cancelled beforehand fails instead of
        // answering.
        cancel.ThrowIfCancellationRequested();
        string text;
        if (Mode == "junk") text = "Sorry, I can't make that.";
        // The PASS probe and audit are keyed by the system prompt and the request;
        // anything else is a motion answer or a design.
        else if (request.System.Contains("world-class motion designer")
                 && asked.Contains("art director at a top motion studio")) text = "PASS"; // wright: PASS probe
        else if (request.System.Contains("world-class motion designer"))
            text = $"```js\n{MotionCode ?? "// name: Fake\nM.scene({ id: 'c', duration: 3 }, () => {});"}\n```"; // motion generation
        else if (asked.Contains("exacting art director")) text = Reply(RevisionKey(asked), 0);
        else text = Reply(asked, Interlocked.Increment(ref designs));
        return new ClaudeReply
        {
            Content = [new JsonObject { ["type"] = "text", ["text"] = text }],
            StopReason = "end_turn",
        };
    }

    /// The text a revision reply is keyed on: the whole request as asked.
    static string RevisionKey(string asked) => asked;

    static string Reply(string asked, int n)
    {
        // Cycle the hero's colour per reply, outside metadata backticks, so each regenerate
        // yields a visibly different composition.
        var colour = n % 3 == 1 ? "accent" : n % 3 == 2 ? "#FFB020" : "#5EE6A8";
        var name = "Made with AI";
        // Captures up to the first backslash or newline, so the name stops where the JSON-escaped
        // request text ends its line.
        var m = System.Text.RegularExpressions.Regex.Match(asked, @"Request: ([^\\\n]+)");
        if (m.Success) name = m.Groups[1].Value.Trim().TrimEnd('.');
        // Truncation happens before quotes and backslashes are stripped, so the final name can be
        // shorter than 38.
        if (name.Length > 38) name = name[..38]; // the model honours the character budget
        name = name.Replace("\"", "").Replace("\\", ""); // the canned reply must stay parseable JSON
        // "full-screen slide" in the request yields the same full-bleed metadata the live
        // model is taught to set.
        var full = asked.Contains("full-screen slide");
        return $$"""
        Here is the design.
        ```json
        {"name":"{{name}}","fullBleed":{{(full ? "true" : "false")}},"center":[0.5,0.78],"size":[1.5,0.36],"duration":4,"enter":"rise","exit":"fade",
         "layers":[
          {{(full ? "{\"kind\":\"backdrop\",\"rect\":[0,0,1,1],\"fill\":\"surface\",\"fill2\":\"accent\"}," : "")}}
          {"kind":"shape","rect":[0,0,1,1],"shape":"roundedRect","fill":"{{colour}}","corner":0.03,"glass":true,"shadow":0.5},
          {"kind":"text","rect":[0.06,0.16,0.88,0.68],"text":"{{name}}","size":0.085,"weight":"black","align":"center","fill":"text","role":"Title","delay":0.1}
         ]}
        ```
        """;
    }

    /// A structurally valid 96×54 RGB PNG (gradient), so the designer's image tile renders
    /// exactly as it would over a real hero.
    static byte[] Png()
    {
        const int w = 96, h = 54;
        // Each scanline is one filter byte plus 3 bytes per pixel: (96*3+1)*54 = 15606 bytes, fed
        // to zlib as the IDAT stream.
        var raw = new byte[(w * 3 + 1) * h]; // scanline filter byte 0, then RGB
        for (var y = 0; y < h; y++)
        {
            raw[y * (w * 3 + 1)] = 0;
            for (var x = 0; x < w; x++)
            {
                var o = y * (w * 3 + 1) + 1 + x * 3;
                // Channel values stay within a byte: red 90..185 and blue 230..135 for x in 0..95,
                // green 60..219 for y in 0..53.
                raw[o] = (byte)(90 + x);
                raw[o + 1] = (byte)(60 + y * 3);
                raw[o + 2] = (byte)(230 - x);
            }
        }
        using var z = new System.IO.MemoryStream();
        // The zlib writer must be disposed before z.ToArray() is read, or the compressed stream
        // lacks its final block; leaveOpen keeps z usable afterwards.
        using (var zs = new System.IO.Compression.ZLibStream(z, System.IO.Compression.CompressionLevel.Fastest, leaveOpen: true))
            zs.Write(raw);
        using var png = new System.IO.MemoryStream();
        void Chunk(string type, byte[] body)
        {
            // PNG stores lengths and CRCs big-endian, while BitConverter follows the machine
            // order, hence the reversal.
            var len = BitConverter.GetBytes((uint)body.Length); Array.Reverse(len);
            png.Write(len);
            var t = System.Text.Encoding.ASCII.GetBytes(type);
            png.Write(t); png.Write(body);
            // The chunk CRC covers the type and body but not the length.
            var crc = BitConverter.GetBytes(Crc([.. t, .. body])); Array.Reverse(crc);
            png.Write(crc);
        }
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var ihdr = new byte[13];
        BitConverter.GetBytes((uint)w).Reverse().ToArray().CopyTo(ihdr, 0);
        BitConverter.GetBytes((uint)h).Reverse().ToArray().CopyTo(ihdr, 4);
        // Bytes 10-12 (compression, filter, interlace) stay 0, the only compression and filter
        // method and no interlacing.
        ihdr[8] = 8; ihdr[9] = 2; // 8-bit RGB
        Chunk("IHDR", ihdr);
        Chunk("IDAT", z.ToArray());
        Chunk("IEND", []);
        return png.ToArray();
    }

    static uint Crc(byte[] bytes)
    {
        uint c = 0xFFFFFFFF;
        foreach (var b in bytes)
        {
            c ^= b;
            // Reflected CRC-32 with polynomial 0xEDB88320, as the PNG format requires; initial and
            // final inversion with 0xFFFFFFFF.
            for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        }
        return c ^ 0xFFFFFFFF;
    }
}
