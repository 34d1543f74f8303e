using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using CompId = System.String;
using Script = System.String;

namespace Alletra.Core;

/// <summary>
/// A project folder on disk: <c>&lt;name&gt;.alletra/recording.mp4</c> + <c>input.json</c>
/// + <c>cursors/</c> + <c>project.json</c>.
/// </summary>
public sealed class ProjectBundle(string folder, ProjectDocument document, InputLog input)
{
	public string Folder { get; } = folder;
	public ProjectDocument Document { get; set; } = document;
	public InputLog Input { get; } = input;

	/// New recordings are H.264 MP4; videos dragged in from QuickTime or an iPhone
	/// are MOVs — the player handles both, so the bundle keeps whatever was dropped in.
	public string VideoPath
	{
		get
		{
			var mp4 = Path.Combine(Folder, "recording.mp4");
			var mov = Path.Combine(Folder, "recording.mov");
			// mp4 wins whenever it exists, and also when neither file exists, so a bundle with no
			// video still reports recording.mp4; mov is returned only when it is the sole file
			// present.
			return File.Exists(mp4) || !File.Exists(mov) ? mp4 : mov;
		}
	}

	// Webcam take, recorded alongside the screen. It rides in the bundle so the editor can
	// play it and the export can composite it, but the projects that predate it simply
	// have no file: <see cref="HasCamera"/> tells the two apart.
	public string CameraPath => Path.Combine(Folder, "camera.mov");

	/// A take only exists when the input log carries a camera offset and the file is
	/// there. Callers reach for this rather than re-deriving it.
	public bool HasCamera => Input.CameraOffset is not null && File.Exists(CameraPath);

	/// <summary>
	/// These three paths match the ones Load and ReadDocument build from the folder directly, and
	/// they must be kept in step.
	/// </summary>
	public string CursorsFolder => Path.Combine(Folder, "cursors");
	public string ProjectFile => Path.Combine(Folder, "project.json");
	public string InputFile => Path.Combine(Folder, "input.json");

	public static ProjectBundle Load(string folder)
	{
		var document = ReadDocument(folder);
		var inputPath = Path.Combine(folder, "input.json");
		InputLog input;
		try
		{
			// A missing file, a JSON "null" or a malformed log all give an empty InputLog, so a
			// bad input.json never blocks the project from opening. Other I/O errors are not
			// caught.
			input = File.Exists(inputPath)
				? JsonSerializer.Deserialize<InputLog>(File.ReadAllText(inputPath), AlletraJson.Compact) ?? new InputLog()
				: new InputLog();
		}
		catch (JsonException) { input = new InputLog(); }
		return new ProjectBundle(folder, document, input);
	}

	/// <summary>
	/// Reads project.json, recovering the last <see cref="WriteAtomic"/> commit when the
	/// file at hand can't be used. A crash while saving leaves a stale ".tmp" that holds
	/// the newest document, so it is promoted rather than falling back to an empty one.
	/// A damaged file is set aside, never overwritten.
	/// </summary>
	/// <exception cref="FileNotFoundException">The folder has no usable document: not a
	/// new project, and the bundle was moved or deleted.</exception>
	public static ProjectDocument ReadDocument(string folder)
	{
		var path = Path.Combine(folder, "project.json");
		// The committed file comes first; the temp file is looked at only when project.json is
		// missing or cannot be decoded.
		if (TryDecode(path) is { } onDisk) return onDisk;

		var tmp = path + ".tmp";
		if (TryDecode(tmp) is { } staged)
		{
			// The move is best effort: if it fails, the staged document is still returned, and the
			// same recovery runs again on the next load.
			try { File.Move(tmp, path, overwrite: true); }
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
			return staged;
		}

		// Reaching here with no project.json means neither file gave a document; with no main file
		// present, the folder is treated as gone rather than as a new project.
		if (!File.Exists(path))
			throw new FileNotFoundException("This project was moved or deleted: " + folder, path);
		// overwrite: false keeps the first damaged copy, so a later failed load cannot replace it
		// with a newer broken file.
		try { File.Copy(path, Path.Combine(folder, "project.damaged.json"), overwrite: false); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

		DateTime createdAt;
		// The folder's creation time stands in for the lost CreatedAt; the current time is used
		// when the folder cannot be queried.
		try { createdAt = Directory.GetCreationTimeUtc(folder); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			createdAt = DateTime.UtcNow;
		}
		// Name comes from the folder, so "Demo.alletra" becomes "Demo".
		return new ProjectDocument { Name = Path.GetFileNameWithoutExtension(folder), CreatedAt = createdAt };
	}

	/// <summary>A file only counts when it holds an actual document — missing, unreadable,
	/// empty and non-object files yield null.</summary>
	private static ProjectDocument? TryDecode(string path)
	{
		try
		{
			if (!File.Exists(path)) return null;
			var json = File.ReadAllText(path);
			// This check rejects blank files and anything whose first non-space character is not
			// '{' before JSON parsing. A zero-byte temp file left by a crash therefore counts as
			// missing rather than promoting an empty document.
			return string.IsNullOrWhiteSpace(json) || json.TrimStart()[0] != '{' ? null : DecodeDocument(json);
		}
		catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or InvalidOperationException) { return null; }
	}

	/// <summary>
	/// Decodes a project document leniently: when the document does not fit this
	/// build exactly, every root field that still understands itself is kept, the culprit
	/// returns to its default, and the project still opens. Only an unreadable file fails outright.
	/// </summary>
	public static ProjectDocument DecodeDocument(string json)
	{
		try { return JsonSerializer.Deserialize<ProjectDocument>(json, AlletraJson.Options) ?? new ProjectDocument(); }
		catch (JsonException)
		{
			// A non-object root such as an array, number or string gives an empty object here, so
			// the document decodes to all defaults; text that is not JSON at all throws from Parse
			// and leaves this method.
			var fields = JsonNode.Parse(json) as JsonObject ?? [];
			var partial = new ProjectDocument();
			// Each root field is tried alone in a one-field object, so a field fails only on its
			// own content; a field that throws is dropped from the object, which is then
			// deserialized once more so that it falls back to its default.
			foreach (var (name, value) in fields.ToList())
			{
				// DeepClone is required because a JsonNode can belong to only one parent, and
				// value still belongs to fields.
				var probe = new JsonObject { [name] = value?.DeepClone() };
				try { JsonSerializer.Deserialize<ProjectDocument>(probe.ToJsonString(), AlletraJson.Options); }
				catch (JsonException) { fields.Remove(name); }
			}
			// partial is used only when the final deserialize yields null; otherwise the surviving
			// fields decide the result.
			return JsonSerializer.Deserialize<ProjectDocument>(fields.ToJsonString(), AlletraJson.Options) ?? partial;
		}
	}

	/// <summary>
	/// These are the same options DecodeDocument reads with, so a document round-trips.
	/// </summary>
	public static string EncodeDocument(ProjectDocument doc)
		=> JsonSerializer.Serialize(doc, AlletraJson.Options);
	/// <summary>
	/// The document is saved through WriteAtomic, so ReadDocument can recover from a crash during a
	/// save.
	/// </summary>
	public void Save() => WriteAtomic(ProjectFile, EncodeDocument(Document));

	/// <summary>
	/// The input log uses the compact options, which are also the ones Load reads it with.
	/// </summary>
	public void SaveInput() =>
		WriteAtomic(InputFile, JsonSerializer.Serialize(Input, AlletraJson.Compact));

	/// <summary>
	/// Writes through a sibling temp file: the ".tmp" is flushed to stable storage
	/// (<see cref="FileStream.Flush(bool)"/>) before it replaces the target, so a crash mid-write
	/// can at worst leave a stale .tmp (which <see cref="ReadDocument"/> confirms and promotes)
	/// and never a torn file. A failed move removes the temp file and rethrows.
	/// </summary>
	internal static void WriteAtomic(string path, string text)
	{
		var temp = path + ".tmp";
		// FileMode.Create truncates any temp file left over from an earlier attempt, and
		// FileShare.None keeps other writers out while it is written.
		using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
		{
			// The encoder has no BOM, so the file starts with '{'. TryDecode's first-character
			// check depends on that.
			var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(text);
			stream.Write(bytes, 0, bytes.Length);
			// flushToDisk asks the OS to write the bytes to stable storage before the rename.
			// Without it, the move could commit a file whose content has not reached disk yet.
			stream.Flush(flushToDisk: true);
		}
		// Move with overwrite replaces the target in one step, so readers see either the old file
		// or the new one.
		try { File.Move(temp, path, overwrite: true); }
		catch
		{
			// Deleting the temp file stops a half-committed save from being promoted by
			// ReadDocument later. A failed delete is ignored so that the original move error is
			// the one rethrown.
			try { File.Delete(temp); }
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
			throw;
		}
	}

	/// <summary>The document's slices, or one slice over the whole source when it has none.</summary>
	public List<Slice> Slices(double sourceDuration) => Document.Slices is { Count: > 0 } s ? s : TimeMap.Full(sourceDuration);
}

public static class ProjectFactory
{
	public static readonly string[] VideoExtensions = [".mp4", ".mov", ".m4v"];

	/// <summary>Imports external footage: copies it into a new project folder with a fresh document and input log.</summary>
	public static ProjectBundle FromVideo(string videoPath, string projectsFolder, int width, int height)
	{
		// The extension is lowercased so that "Clip.MOV" passes the check and is stored as
		// recording.mov.
		var extension = Path.GetExtension(videoPath).ToLowerInvariant();
		if (!VideoExtensions.Contains(extension))
			throw new NotSupportedException("Alletra can open MP4 and MOV videos.");
		var baseName = Path.GetFileNameWithoutExtension(videoPath);
		var folder = Path.Combine(projectsFolder, baseName + ".alletra");
		// Never reuse an existing project folder (e.g. dragging an .mp4 inside the
		// .alletra package would otherwise open/overwrite that project).
		for (var n = 2; Directory.Exists(folder); n++)
			folder = Path.Combine(projectsFolder, $"{baseName} {n}.alletra");
		Directory.CreateDirectory(folder);
		try
		{
			// Keep the original container: QuickTime stores Apple (and matrix) tags the
			// player needs to get the geometry right, and both extensions are MPEG-4.
			File.Copy(videoPath, Path.Combine(folder, extension == ".mov" ? "recording.mov" : "recording.mp4"));
			var input = new InputLog { AreaWidth = width, AreaHeight = height };
			var document = new ProjectDocument { Name = baseName, CreatedAt = DateTime.UtcNow };
			var bundle = new ProjectBundle(folder, document, input);
			// The input log is written before the document; a failure in either one removes the
			// whole folder.
			bundle.SaveInput();
			bundle.Save();
			return bundle;
		}
		catch
		{
			// Only this folder is removed, because the loop above made sure it did not exist
			// before. If the delete fails, the original exception still propagates.
			try { Directory.Delete(folder, recursive: true); } catch (IOException) { }
			throw;
		}
	}
}

// The motion screen catalog.
//
// Every screen is data the user edits. The same catalog feeds the AI
// (which screens exist, what each one is good for, and the data each screen
// takes) and the editor — one place to add a screen, and every surface learns it at once.

/// <summary>A screen the user can add: what it is good for, and where it plays.</summary>
public sealed record MotionScreen(string Id, string Name, string When, Script Data, double Duration, string Placement)
{
}

public static class ScreenLibrary
{
	/// <summary>
	/// Ids are matched exactly and are case-sensitive; the first match wins, and an unknown id
	/// gives null.
	/// </summary>
	public static MotionScreen? Find(CompId id) => All.FirstOrDefault(s => s.Id == id);

	/// <summary>
	/// Each entry is one line in the form "- id (Name, placement, ~3.5s): when. data: {...}". Using
	/// the invariant culture keeps a decimal point in the duration whatever the user's locale.
	/// </summary>
	public static string Catalog => string.Join('\n', All.Select(s =>
		$"- {s.Id} ({s.Name}, {s.Placement}, ~{s.Duration.ToString("0.0", CultureInfo.InvariantCulture)}s): {s.When}. data: {s.Data}"));

	/// <summary>
	/// Null when the id is not in the catalog.
	/// </summary>
	public static string? NameOf(CompId id) => Find(id)?.Name;

	/// <summary>
	/// Each entry's Data is sample JSON that shows the shape of the data that screen takes. The
	/// whole list is sent to the AI through Catalog, so the text should stay short and the ids
	/// should stay unique, because Find returns only the first match.
	/// </summary>
	public readonly static IReadOnlyList<MotionScreen> All = new[]
	{
		new MotionScreen("title", "Kinetic title",
			When: "the opening hook or a big statement",
			Data: "{\"kicker\":\"IN THIS VIDEO\",\"title\":\"Find high-intent leads\",\"sub\":\"in Sales Navigator, in 2 minutes\"}",
			Duration: 3.5, Placement: "fullscreen"),
		new MotionScreen("chapter", "Chapter card",
			When: "a new section of a walkthrough",
			Data: "{\"number\":\"02\",\"title\":\"Set your filters\",\"sub\":\"Job title, seniority, region\"}",
			Duration: 2.6, Placement: "fullscreen"),
		new MotionScreen("stat", "Stat counter",
			When: "a number worth landing (17K+, 3×, 50%)",
			Data: "{\"value\":17,\"prefix\":\"\",\"suffix\":\"K+\",\"decimals\":0,\"label\":\"people match these filters\"}",
			Duration: 3.2, Placement: "over"),
		new MotionScreen("steps", "Step tracker",
			When: "a spoken list or process — each row lights up on its word",
			Data: "{\"title\":\"My ICP\",\"items\":[{\"text\":\"Job title: SDR\",\"at\":0.4},{\"text\":\"Seniority: Entry to VP\",\"at\":2.1}]}",
			Duration: 6.0, Placement: "over"),
		new MotionScreen("keys", "Shortcut keycaps",
			When: "a keyboard shortcut is used or mentioned",
			Data: "{\"keys\":[\"⌘\",\"K\"],\"label\":\"Search anything\"}",
			Duration: 2.4, Placement: "over"),
		new MotionScreen("callout", "Pointer callout",
			When: "labelling a part of the UI without covering it",
			Data: "{\"x\":0.32,\"y\":0.55,\"label\":\"Current job title\",\"note\":\"Filter by role\"}",
			Duration: 3.0, Placement: "full"),
		new MotionScreen("lowerthird", "Lower third",
			When: "introducing a person, product or link",
			Data: "{\"name\":\"Sam Rivera\",\"role\":\"Founder, Alletra\"}",
			Duration: 4.0, Placement: "full"),
		new MotionScreen("cta", "CTA end card",
			When: "the ending — what to do next",
			Data: "{\"title\":\"Try it free\",\"button\":\"Get started\",\"url\":\"videoapp.example\"}",
			Duration: 4.0, Placement: "fullscreen"),
		new MotionScreen("beforeafter", "Before / after",
			When: "showing a change: old vs new, without vs with",
			Data: "{\"before\":\"before.png\",\"after\":\"after.png\",\"labels\":[\"Before\",\"After\"]}",
			Duration: 4.0, Placement: "fullscreen"),
		new MotionScreen("command", "Command bar",
			When: "a search / ⌘K / command palette moment — the query types, results cascade, one is picked",
			Data: "{\"query\":\"high-intent leads\",\"results\":[{\"title\":\"Saved search: SDR, NA\",\"sub\":\"17K results\"},{\"title\":\"Lead lists\",\"sub\":\"3 lists\"}],\"pick\":0}",
			Duration: 4.0, Placement: "over"),
		new MotionScreen("aigen", "AI generation",
			When: "an AI feature working — thinking, then the answer streams in",
			Data: "{\"prompt\":\"Find buyers who changed jobs\",\"status\":\"Thinking…\",\"title\":\"23 high-intent leads\",\"lines\":[\"Changed jobs in the last 90 days\",\"Posted on LinkedIn this week\"]}",
			Duration: 5.0, Placement: "over"),
		new MotionScreen("chat", "Chat thread",
			When: "a conversation — support, AI assistant, messages",
			Data: "{\"title\":\"Assistant\",\"messages\":[{\"from\":\"me\",\"text\":\"Who should I reach out to?\",\"at\":0.4},{\"from\":\"them\",\"text\":\"These 23 changed jobs and posted this week.\",\"at\":1.8}]}",
			Duration: 5.0, Placement: "over"),
		new MotionScreen("toasts", "Notification stack",
			When: "things happening at once — alerts, signups, results arriving",
			Data: "{\"app\":\"Sales Navigator\",\"items\":[{\"title\":\"New lead matches\",\"body\":\"Nathan B. changed jobs\",\"at\":0.3},{\"title\":\"Saved search updated\",\"body\":\"17K results\",\"at\":1.1}]}",
			Duration: 4.0, Placement: "full"),
		new MotionScreen("compare", "Comparison table",
			When: "us vs them, before vs after, plan vs plan — rows reveal, our column lit",
			Data: "{\"title\":\"Why teams switch\",\"us\":\"Alletra\",\"them\":\"Others\",\"rows\":[{\"label\":\"Auto zoom\",\"us\":true,\"them\":false},{\"label\":\"Motion graphics\",\"us\":true,\"them\":\"Templates\"}]}",
			Duration: 5.0, Placement: "over"),
		new MotionScreen("chart", "Building chart",
			When: "growth or results over time — bars grow (or a line draws) with values counting",
			Data: "{\"title\":\"Replies after switching\",\"kind\":\"bar\",\"suffix\":\"\",\"points\":[{\"label\":\"Jan\",\"value\":120},{\"label\":\"May\",\"value\":690}]}",
			Duration: 4.5, Placement: "over"),
		new MotionScreen("pricing", "Pricing reveal",
			When: "plans and prices — the recommended tier lifts",
			Data: "{\"tiers\":[{\"name\":\"Free\",\"price\":\"$0\",\"features\":[\"Unlimited recordings\"]},{\"name\":\"Pro\",\"price\":\"$19\",\"pick\":true,\"features\":[\"AI director\"]}]}",
			Duration: 4.5, Placement: "over"),
		new MotionScreen("quote", "Testimonial",
			When: "social proof — a customer quote with stars and their name",
			Data: "{\"quote\":\"Alletra turned a screen recording into a launch video.\",\"name\":\"Priya Nair\",\"role\":\"Head of Growth, Acme\",\"stars\":5}",
			Duration: 5.0, Placement: "over"),
		new MotionScreen("flow", "Flow diagram",
			When: "how it works — 2–5 steps connected, a pulse travels through them",
			Data: "{\"nodes\":[{\"title\":\"Record\",\"sub\":\"Any screen\"},{\"title\":\"Director\",\"sub\":\"Edits like a pro\"},{\"title\":\"Share\",\"sub\":\"One link\"}]}",
			Duration: 4.5, Placement: "over"),
		new MotionScreen("orbit", "Integration orbit",
			When: "works with your stack — partner names orbit the product",
			Data: "{\"center\":\"Alletra\",\"items\":[\"Slack\",\"Notion\",\"Linear\",\"Figma\"]}",
			Duration: 5.0, Placement: "fullscreen"),
		new MotionScreen("logos", "Logo wall",
			When: "trusted by — customer names fill a wall",
			Data: "{\"title\":\"Trusted by teams at\",\"names\":[\"Northwind\",\"Acme\",\"Globex\",\"Initech\"]}",
			Duration: 4.0, Placement: "fullscreen"),
		new MotionScreen("transition", "Transition",
			When: "between chapters — the frame before the cut moves into the frame after (push, whip, zoom, morph, device, wipe, blur)",
			Data: "{\"style\":\"whip\",\"dir\":1,\"fromAt\":41.8,\"toAt\":42.2}",
			Duration: 0.7, Placement: "fullscreen"),
		new MotionScreen("ring", "Progress ring",
			When: "a percentage — completion, accuracy, share",
			Data: "{\"value\":92,\"label\":\"of leads replied within a week\",\"suffix\":\"%\"}",
			Duration: 3.5, Placement: "over"),
		new MotionScreen("roadmap", "Timeline / roadmap",
			When: "what's shipped and what's next, milestones over time",
			Data: "{\"title\":\"Roadmap\",\"now\":1,\"items\":[{\"label\":\"Recorder\",\"date\":\"Jan\",\"done\":true},{\"label\":\"Director\",\"date\":\"Apr\",\"done\":true},{\"label\":\"Teams\",\"date\":\"Jul\"}]}",
			Duration: 4.5, Placement: "over"),
		new MotionScreen("split", "Problem → solution",
			When: "the old way vs the new way — the old one gets struck through",
			Data: "{\"kicker\":\"Before Alletra\",\"before\":\"Hours in After Effects\",\"after\":\"One click with Director\"}",
			Duration: 3.5, Placement: "fullscreen"),
		new MotionScreen("post", "Social post",
			When: "social buzz — a post with likes rolling up",
			Data: "{\"name\":\"Priya Nair\",\"handle\":\"@priya\",\"text\":\"Just shipped our launch video in 10 minutes.\",\"likes\":1200,\"reposts\":140}",
			Duration: 4.0, Placement: "over"),
		new MotionScreen("recap", "Feature recap",
			When: "the ending summary — all the features as tiles",
			Data: "{\"title\":\"Everything in one place\",\"items\":[{\"title\":\"Record\",\"sub\":\"Any screen\"},{\"title\":\"Director\",\"sub\":\"AI edits\"}]}",
			Duration: 4.0, Placement: "fullscreen"),
		new MotionScreen("marker", "Hand-drawn marker",
			When: "point at something casually — a circle, underline or arrow drawn on the video",
			Data: "{\"x\":0.3,\"y\":0.45,\"w\":0.18,\"h\":0.06,\"kind\":\"circle\",\"note\":\"this one!\"}",
			Duration: 2.5, Placement: "full"),
		new MotionScreen("burst", "Reaction burst",
			When: "a celebratory beat — emoji float up",
			Data: "{\"x\":0.85,\"y\":0.85,\"emoji\":[\"🔥\",\"🚀\",\"👏\"],\"count\":18}",
			Duration: 2.5, Placement: "full"),
		new MotionScreen("stomp", "Keyword stomp",
			When: "a punchy montage — one word per beat, hard cuts",
			Data: "{\"words\":[\"Record.\",\"Direct.\",\"[Ship.]\"]}",
			Duration: 2.0, Placement: "fullscreen"),
		new MotionScreen("changelog", "Release notes",
			When: "an update video — version and what's new",
			Data: "{\"version\":\"v2.0\",\"title\":\"What's new\",\"items\":[{\"tag\":\"New\",\"text\":\"Director\"},{\"tag\":\"Improved\",\"text\":\"4K export\"}]}",
			Duration: 4.0, Placement: "over"),
		new MotionScreen("type", "Animated text",
			When: "words on screen with a designed motion (Canva-style presets) — the person just edits the text",
			Data: "{\"text\":\"Find leads [faster]\",\"sub\":\"\",\"style\":\"highlight\",\"size\":\"m\",\"y\":0.5}",
			Duration: 3.0, Placement: "full"),
		new MotionScreen("titles", "Title",
			When: "a headline, hero word, stat or quote with studio-grade type motion — pick the style that fits the line (blur-rise, line-rise, hero-settle, split-slice, knockout, word-swap, serif-swap, highlighter, retype, tracking, outline-fill, weight-wave, echo, stomp, pill-dot, ticker, quote); [word] marks the hero word",
			Data: "{\"style\":\"blur-rise\",\"title\":\"Find leads [faster]\",\"ground\":\"focus\"}",
			Duration: 4.6, Placement: "full"),
		new MotionScreen("hero", "Hero tilt",
			When: "a hero moment — the product as a 3D card with a light sweep",
			Data: "{\"image\":\"frame.png\",\"title\":\"Sales Navigator, supercharged\"}",
			Duration: 4.0, Placement: "fullscreen")
	};
}

/// <summary>
/// The brand a website publishes for itself: colors, fonts and logo. Every value is
/// optional — it is <c>null</c> when the page names none, which is normal for a site
/// with no brand kit.
/// </summary>
public sealed class SiteBrand
{
	/// The site's own name — og:site_name.
	public string Name { get; set; } = "";
	/// <summary>
	/// Empty rather than null when the page has no description.
	/// </summary>
	public string Description { get; set; } = "";
	/// <summary>
	/// Like the other colour fields, this stays null when the page declares no value.
	/// </summary>
	public string? Background { get; set; }
	public string? Text { get; set; }
	public string? Accent { get; set; }

	/// A second, deliberately different accent — only when the site declares one.
	public string? Accent2 { get; set; }
	/// <summary>
	/// Null when the page gives nothing to decide whether the site is light or dark.
	/// </summary>
	public bool? IsLight { get; set; }

	/// The accent is so close to the background that a colour drawn as that accent is
	/// invisible — the box is really painted with the text colour.
	public bool Monochrome { get; set; }

	/// Palette entries in page order.
	public List<string> Palette { get; set; } = [];

	/// <summary>
	/// Null when the page names no heading font.
	/// </summary>
	public string? HeadingFont { get; set; }

	public string? BodyFont { get; set; }
	/// <summary>
	/// Null when the page publishes no logo.
	/// </summary>
	public Uri? LogoUrl { get; set; }
	/// <summary>
	/// Empty rather than null when the page lists no icons.
	/// </summary>
	public List<Uri> IconUrls { get; set; } = [];

	/// @font-face declarations from the loaded stylesheets — the families a page's
	/// own headings and body draw with.
	/// Nothing is INFERRED: a family the stylesheets don't declare stays out, because a
	/// title rendered in a font that isn't there is a lie.
	public List<SiteFontFace> Faces { get; set; } = [];

	/// The URLs of every stylesheet the page loaded, resolved against the site.
	public List<Uri> Stylesheets { get; set; } = [];
}

/// A declared typeface: <c>font-family</c> plus its <c>src</c>, ready to be fetched
/// so the typeface can be rasterized.
public sealed record SiteFontFace(string Family, string Weight, string Style, Uri Url);
