/*
 * Plain data holders for designing a film's screens: DesignNeed describes one requested design,
 * DesignContext carries the facts shared by the whole film, and BespokeScreen is the finished
 * record that System.Text.Json reads and writes under the lowercase names set by its attributes.
 * None of the three classes has behaviour, and the initialisers keep every string and collection
 * non-null, so a fresh or partly filled object never holds a null there.
 */
using System.Text.Json.Serialization;

namespace Alletra.Core.Film; // alletra.LIBRARY.Film.Production

	/// <summary>Something designed that does not exist as a prepared template.</summary>
	public sealed class DesignNeed
	{
		public BespokeKind Kind { get; set; }
		/// <summary>
		/// Null means no size was given; nothing here checks that w or h is positive.
		/// </summary>
		public (int w, int h)? Size { get; set; }
		public string Id { get; set; } = "";
		public string Idea { get; set; } = "";
		public List<string> References { get; set; } = new();
		public string Model { get; set; } = "";
	}

	/// <summary>Everything an agent needs to know about THIS film before it makes anything of one.</summary>
	public sealed class DesignContext
	{
		public string Folder { get; set; } = "";
		public string Product { get; set; } = "";
		public string Company { get; set; } = "";
		public string Url { get; set; } = "";
		public string Notes { get; set; } = "";
		public List<string> Features { get; set; } = new();
	}

/// <summary>
/// Something designed whole for this film.
/// </summary>
public sealed class BespokeScreen
{
[JsonPropertyName("id")] public string Id { get; set; } = "";
[JsonPropertyName("idea")] public string Idea { get; set; } = "";
[JsonPropertyName("kind")] public string Kind { get; set; } = "product";
[JsonPropertyName("html")] public string Html { get; set; } = "";
[JsonPropertyName("css")] public string Css { get; set; } = "";
/// <summary>
/// Width always has a value, 1500 unless set, while Height is nullable, so a record without a
/// height stays null rather than becoming 0.
/// </summary>
[JsonPropertyName("width")] public int Width { get; set; } = 1500;
[JsonPropertyName("height")] public int? Height { get; set; }
[JsonPropertyName("concept")] public bool Concept { get; set; }
[JsonPropertyName("focal")] public string? Focal { get; set; }
[JsonPropertyName("material")] public string Material { get; set; } = "window";
[JsonPropertyName("mean")] public double Mean { get; set; }
/// <summary>
/// Slots holds JSON text rather than an object; the default "{}" parses as an empty JSON object.
/// </summary>
[JsonPropertyName("slots")] public string Slots { get; set; } = "{}";
[JsonPropertyName("nodes")] public List<string> Nodes { get; set; } = new();
[JsonPropertyName("scores")] public Dictionary<string, int> Scores { get; set; } = new();
[JsonPropertyName("issues")] public List<string> Issues { get; set; } = new();
[JsonPropertyName("verdict")] public string Verdict { get; set; } = "";
[JsonPropertyName("gate")] public bool Gate { get; set; }
[JsonPropertyName("rounds")] public int Rounds { get; set; }
[JsonPropertyName("key")] public string Key { get; set; } = "";
[JsonPropertyName("version")] public int Version { get; set; }
}
