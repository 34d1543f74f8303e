using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Alletra.Core.Film;
using Microsoft.UI.Dispatching;

namespace Alletra.App.Film;

// The windows half of planning: the agent is run, and a plan that came back with boards is kept on disk.
internal sealed class WindowsDesignPass : IDesignPass
{
    public async Task<DesignPassResult> Run(
        DesignPassInput input,
        Action<string> progress,
        CancellationToken cancel)
    {
        var outcome = await DesignAgent.Run(input, progress, cancel);
        // With no boards nothing is written to disk, and the result carries empty list text and a
        // zero count but still reports the seconds spent.
        if (outcome.Boards.Count == 0)
        {
            return new DesignPassResult("", 0, outcome.Seconds);
        }
        DesignStore.Save(outcome, input.Folder);
        return new DesignPassResult(DesignPassRules.ListText(outcome), outcome.Boards.Count, outcome.Seconds);
    }
}

// The plan on disk: the manifest, the model's own account of the order, the understanding and the direction, the boards and the
// frames kept beside them so the work survives the run.
internal static class DesignStore
{
    public static void Save(DesignOutcome result, string folder)
    {
        var directory = Path.Combine(folder, "boards");
        // Creating an existing folder is harmless; every file below is rewritten on each save.
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, "boards.js"), DesignPassRules.BoardsJs(result));
        File.WriteAllText(Path.Combine(directory, "plan.json"), DesignPassRules.PlanJson(result.Plan));
        File.WriteAllText(Path.Combine(directory, "understanding.md"), result.Understanding);
        File.WriteAllText(Path.Combine(directory, "direction.md"), result.Direction);
        File.WriteAllText(Path.Combine(directory, "list.txt"), DesignPassRules.ListText(result));
        foreach (var board in result.Boards)
        {
            // A shot with no stills copies nothing.
            var stills = result.Stills.GetValueOrDefault(board.Shot.Id) ?? [];
            foreach (var (index, path) in stills)
            {
                // Names join shot id and still index, so shot "s1" still 2 becomes "s1-2.png";
                // overwrite lets a rerun replace earlier frames.
                var target = Path.Combine(directory, $"{board.Shot.Id}-{index}.png");
                // A still that fails to copy is skipped so the remaining frames and boards still
                // land.
                try { File.Copy(path, target, overwrite: true); } catch (IOException) { }
            }
        }
    }
}

// What has been tried, in one place: the list on disk.
// A failure to read or write costs nothing but the memory, never the direction.
internal static class StyleHistoryStore
{
    private static string File_ => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alletra", "film-styles.json");

    public static List<JsonObject> Load()
    {
        // A missing file or folder raises an IOException subtype, so a first run starts from an
        // empty history.
        try { return StyleHistory.Parse(File.ReadAllText(File_)); }
        catch (IOException) { return []; }
    }

    public static void Record(string brand, string directionJson, DesignPlan plan)
    {
        // If the read failed, the history written back holds only what Recorded builds from an
        // empty list, replacing the file.
        var history = StyleHistory.Recorded(Load(), brand, directionJson, plan, DateTime.UtcNow);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(File_)!);
            // Each entry is cloned because a JsonNode can belong to only one parent, and the
            // loaded entries may still have one.
            File.WriteAllText(File_, new JsonArray(history.Select(entry => entry.DeepClone()).ToArray())
                .ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (IOException) { }
    }
}

// A rendered board: the images taken, the captures, the issues found, an error when it failed, and notes.
internal sealed record BoardRender(
    List<byte[]> Images,
    List<BoardCapture> Captures,
    List<string> Issues,
    string? Error,
    List<string> Notes);
