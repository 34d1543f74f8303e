/*
 * Holds one reel's settings as a mutable class whose properties start at defaults, such as two
 * accent colours, a 36 length and a 1920 by 1080 canvas. Captured UI pieces are kept as immutable
 * records with their size and HTML.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Alletra.Core.Film;

// The model's plan for one reel: on-brand copy, pacing, voiceover, and the music choice.

public sealed record CapturedUI(string Id, string Description, double Width, double Height, string Html);

public sealed class FilmBrief
{
    public string Company { get; set; } = "";
    public string Product { get; set; } = "";
    public string Launch { get; set; } = "";
    public List<string> Features { get; set; } = new();
    public string Audience { get; set; } = "";
    public string Cta { get; set; } = "";
    public string Url { get; set; } = "";
    public string Accent { get; set; } = "#3B82F6";
    public string Accent2 { get; set; } = "#8B5CF6";
    public List<string> Screenshots { get; set; } = new();
    public string Music { get; set; } = "bed-drive";
    public double Length { get; set; } = 36;
    public string Notes { get; set; } = "";
    public List<CapturedUI> Captured { get; set; } = new();
    public string Script { get; set; } = "";
    public List<string> Assets { get; set; } = new();
    public bool MusicFromStart { get; set; } = true;
    public double CanvasWidth { get; set; } = 1920;
    public double CanvasHeight { get; set; } = 1080;
    /// <summary>
    /// Computed from the canvas size and skipped by System.Text.Json. It is true only for exactly
    /// 1920 by 1080, so a 1080 by 1920 canvas gives false.
    /// </summary>
    [JsonIgnore] public bool IsWide => CanvasWidth == 1920 && CanvasHeight == 1080;
    public bool Light { get; set; } = false;
    public Dictionary<string, string> AssetNotes { get; set; } = new();
    /// <summary>
    /// Voiceover, Logo, BrandId and Voice have no initializer, so they stay null unless set. The
    /// strings above start empty instead.
    /// </summary>
    public string Voiceover { get; set; }
    public string Logo { get; set; }
    public bool FreshLook { get; set; } = false;
    public string BrandId { get; set; }
    public string Voice { get; set; }
}
