// Stand-in for Win2D's Microsoft.Graphics.Canvas.Text namespace (text formats, layouts and font sets): Win2D is not
// served by NuGet here. Formats keep their settings; a layout measures its text as half an em per character on
// one line per paragraph, and reads no font.
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Text;

namespace Microsoft.Graphics.Canvas.Text;

public sealed class CanvasTextFormat : IDisposable
{
	public string FontFamily { get; set; } = "Segoe UI";
	public float FontSize { get; set; } = 20;
	public FontStyle FontStyle { get; set; }
	public FontWeight FontWeight { get; set; } = new() { Weight = 400 };
	public CanvasHorizontalAlignment HorizontalAlignment { get; set; }
	public CanvasVerticalAlignment VerticalAlignment { get; set; }
	public CanvasWordWrapping WordWrapping { get; set; }
	public float LineSpacing { get; set; }
	public float LineSpacingBaseline { get; set; }

	/// <summary>No font collection is read here, so there are none.</summary>
	public static string[] GetSystemFontFamilies() => [];

	public void Dispose() { }
}

public sealed class CanvasTextLayout : IDisposable
{
	private readonly string[] lines;
	private readonly float fontSize;

	public CanvasTextLayout(ICanvasResourceCreator resourceCreator, string textString, CanvasTextFormat textFormat, float requestedWidth, float requestedHeight)
	{
		lines = textString.Split('\n');
		fontSize = textFormat.FontSize;
		WordWrapping = textFormat.WordWrapping;
	}

	public CanvasDrawTextOptions Options { get; set; }
	public CanvasWordWrapping WordWrapping { get; set; }

	public Rect LayoutBounds => new(0, 0, lines.Max(l => l.TrimEnd().Length) * fontSize / 2, lines.Length * fontSize * 1.2);
	public Rect LayoutBoundsIncludingTrailingWhitespace => new(0, 0, lines.Max(l => l.Length) * fontSize / 2, lines.Length * fontSize * 1.2);

	public CanvasLineMetrics[] LineMetrics => lines.Select(l => new CanvasLineMetrics
	{
		CharacterCount = l.Length + 1,
		Height = fontSize * 1.2f,
		Baseline = fontSize * 0.95f,
	}).ToArray();

	/// <summary>The box of characters on the first line, from where the characterIndex'th one starts.</summary>
	public CanvasTextLayoutRegion[] GetCharacterRegions(int characterIndex, int characterCount) =>
	[
		new() { CharacterIndex = characterIndex, CharacterCount = characterCount, LayoutBounds = new Rect(characterIndex * fontSize / 2, 0, characterCount * fontSize / 2, fontSize * 1.2) },
	];

	public void SetColor(int characterIndex, int characterCount, Color color) { }
	public void SetFontSize(int characterIndex, int characterCount, float fontSize) { }
	public void SetCharacterSpacing(int characterIndex, int characterCount, float leadingSpacing, float trailingSpacing, float minimumAdvance) { }

	public void Dispose() { }
}

public struct CanvasLineMetrics
{
	public int CharacterCount;
	public float Height;
	public float Baseline;
}

public struct CanvasTextLayoutRegion
{
	public int CharacterIndex;
	public int CharacterCount;
	public Rect LayoutBounds;
}

/// <summary>The fonts in a font file; no font file is read here, so it holds none.</summary>
public sealed class CanvasFontSet : IDisposable
{
	public CanvasFontSet(Uri uri) { }

	public CanvasFontProperty[] GetPropertyValues(CanvasFontPropertyIdentifier propertyIdentifier) => [];

	public void Dispose() { }
}

public struct CanvasFontProperty
{
	public CanvasFontPropertyIdentifier Identifier;
	public string Locale;
	public string Value;
}

public enum CanvasHorizontalAlignment { Left = 0, Right = 1, Center = 2 }
public enum CanvasVerticalAlignment { Top = 0, Center = 2 }
public enum CanvasWordWrapping { Wrap = 0, NoWrap = 1 }
[Flags] public enum CanvasDrawTextOptions { Default = 0, EnableColorFont = 4 }
public enum CanvasFontPropertyIdentifier { FamilyName = 6 }
