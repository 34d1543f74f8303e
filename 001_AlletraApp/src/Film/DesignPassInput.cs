using System.Text.Json.Nodes;
using Alletra.Core.Film;

namespace Alletra.App.Film;

/// <summary>
/// The args a design pass takes.
/// </summary>
public sealed record DesignPassInput(
    FilmBrief Brief, string Folder, JsonObject Brand,
    string MusicText,
    string InputLog = "",
    bool UseCache = true,
    string Effects = "",
    bool RecordStyle = true,
    int MaxShots = 0,
    string Delta = "",
    LockCoverage Coverage = null);
