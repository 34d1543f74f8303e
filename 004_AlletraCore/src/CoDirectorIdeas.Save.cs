using System.Text.Json;

namespace Alletra.Core;

public sealed partial class CoDirectorIdeas
{
    /// <summary>Keeps the AI's ideas and what was used or skipped in copilot/ideas.json, as the constructor reads it.</summary>
    private void Save()
    {
        string json;
        lock (gate)
            json = JsonSerializer.Serialize(new Saved { Ai = ai, AiFor = aiFor, Used = [.. used], Skipped = [.. skipped] }, AlletraJson.Compact);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            ProjectBundle.WriteAtomic(FilePath, json);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
