/*
 * Gathers the inputs a motion film is built from: screen entries read from a project's ui.js, an
 * archetype and shot catalog queried from a headless motion renderer, design context derived from
 * a brief, and any approved brand-lock boards. It also finds the newest resumable project folder
 * for a brief, keyed by the brief and its brand lock. The renderer query, ui.js parsing and
 * brand-lock steps each fall back to empty or default values instead of throwing on the I/O or
 * JSON errors they catch. Settable delegate hooks, fixed name lists and a mutable Run record hold
 * the rest of the shared state.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Alletra.App.Render.Motion;
using Alletra.App.Transcription;
using Alletra.Core;
using Alletra.Core.Film;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage;

namespace Alletra.App.Film;

public static partial class MotionDirector
{
   /// <summary>
   /// Fallback catalog of component groups, used when the renderer query fails or reports no
   /// archetypes.
   /// </summary>
   const string BareCatalog = "Data: kpi-row, line-chart, bar-chart, donut, funnel, heatmap, leaderboard, big-number, map, report-card\r\nAI: chat, prompt-box, ai-generating, agent-steps, inline-suggestion, diff\r\nNavigation: command-palette, search-results, sidebar, tabs, workspace-switcher\r\nWork: inbox, table, kanban, checklist, timeline, calendar-week, activity-feed, issue-detail\r\nCreate: doc-editor, code-editor, terminal, canvas, media-timeline, form, asset-grid\r\nSystem: toast-stack, modal, settings-toggles, roles-matrix, upload, sync-status, empty-to-full, audit-log\r\nGrowth: pricing, checkout, integrations, workflow, profile-card, review-card\r\nDevices: mobile, menubar-widget";

   /// <summary>Reads ui.js: { "checkout":{"width":390,"height":844}, "toasts":{"width":400,"height":320} }</summary>
   public static List<JsonObject> ReadUi(string folder)
   {
      try
      {
         string text = File.ReadAllText(Path.Combine(folder, "ui.js"));
         // The JSON object is cut from the first '{' to the last '}', so a script wrapper such as
         // "window.ui = {...};" around it is ignored.
         int a = text.IndexOf('{'), b = text.LastIndexOf('}');
         if (a < 0 || b <= a) return [];
         if (JsonNode.Parse(text[a..(b + 1)]) is not JsonObject root) return [];
         var result = new List<JsonObject>();
         // Ordinal ordering by key makes the result order stable no matter how keys appear in the
         // file.
         foreach (var pair in root.OrderBy(p => p.Key, StringComparer.Ordinal))
         {
            if (pair.Value is not JsonObject entry) continue;
            string id = pair.Key;
            string? html = entry["html"]?.GetValue<string>();
            // Entries without a non-empty html string are dropped entirely.
            if (html is not { Length: > 0 }) continue;
            string? caption = entry["description"]?.GetValue<string>();
            // Without a description the id stands in, e.g. "report-card" becomes "report card".
            string description = caption is { Length: > 0 } ? caption : id.Replace('-', ' ');
            // Width and height are deep-cloned because a JsonNode may belong to only one parent;
            // missing values become 0.
            result.Add(new JsonObject
            {
               ["id"] = id,
               ["description"] = description,
               ["width"] = entry["width"]?.DeepClone() ?? 0,
               ["height"] = entry["height"]?.DeepClone() ?? 0,
               ["html"] = html,
            });
         }
         return result;
      }
      catch (Exception ex) when (ex is IOException or JsonException) { return []; }
   }

   /// <summary>
   /// Writes a throwaway catalog.html, opens it in a 1920x1080 renderer and evaluates script that
   /// returns archetypes as "a" and shots as "s"; the page is deleted in the finally block whatever
   /// happens.
   /// </summary>
   async static Task<(string Who, string What)> LoadCatalog(string folder, FilmMode mode, CancellationToken cancel)
   {
      string page = Path.Combine(folder, "catalog.html");
      var fallback = (BareCatalog, "");
      try
      {
         File.WriteAllText(page, "<!doctype html><html><head><meta charset=\"utf-8\"><link rel=\"stylesheet\" href=\"motion/runtime.css\">" +
            FilmPage.FxHead(mode) + "<script src=\"motion/anime.min.js\"></script><script src=\"motion/runtime.js\"></script>" +
            FilmPage.ShowcaseHead(folder, mode, false) + "</head><body><div id=\"stage\"></div>" +
            "<script>M.scene({ id: \"catalog\", duration: 1 }, () => {}); M.start()</script></body></html>");
         using var renderer = await MotionRenderer.OpenAsync(folder, 1920, 1080, cancel, "catalog.html",
            "window.MZ_DESIGNER = " + (mode.Designer ? "true" : "false") + ";");
         // When M.shot has no catalog array, the script falls back to listing its public function
         // names.
         using var document = JsonDocument.Parse(await renderer.Evaluate(
            "JSON.stringify({\r\n  a: !window.M || !M.showcase ? \"\" : (M.showcase.archetypes || []).filter(a => a.name !== \"custom\" || window.MZ_DESIGNER)\r\n     .map(a => `${a.name}: ${a.idea || \"\"} | props ${JSON.stringify(a.props || {})} | nodes ${(a.nodes || []).join(\", \")} | slots ${(a.slots || []).join(\", \")} | focal ${a.focal || \"-\"}`).join(\"\\n\"),\r\n  s: !window.M || !M.shot ? \"\" : Array.isArray(M.shot.catalog)\r\n     ? M.shot.catalog.map(c => `${c.name} — ${c.group || \"\"} — ${c.idea || \"\"}${c.opts ? \" (opts: \" + (typeof c.opts === \"string\" ? c.opts : JSON.stringify(c.opts)) + \")\" : \"\"}`).join(\"\\n\")\r\n     : Object.keys(M.shot).filter(k => typeof M.shot[k] === \"function\" && !k.startsWith(\"_\")).join(\", \")\r\n})", cancel));
         // Evaluate yields a JSON string whose content is itself JSON, so it is parsed twice;
         // anything other than a string falls back.
         if (document.RootElement.ValueKind != JsonValueKind.String) return fallback;
         using var json = JsonDocument.Parse(document.RootElement.GetString()!);
         string who = json.RootElement.TryGetProperty("a", out var archetypes) ? archetypes.GetString() ?? "" : "";
         string what = json.RootElement.TryGetProperty("s", out var shots) ? shots.GetString() ?? "" : "";
         // An empty archetype list falls back to BareCatalog; both texts go through Truncate with
         // limits 36000 and 20000.
         return (who.Length == 0 ? BareCatalog : Truncate(who, 36000), Truncate(what, 20000));
      }
      catch (Exception ex) when (ex is TimeoutException or InvalidOperationException or JsonException or IOException) { return fallback; }
      finally { try { File.Delete(page); } catch (IOException) { } }
   }

   /// <summary>
   /// Notes joins Launch and an "Audience: " part with " · ", skipping empty parts; e.g. an empty
   /// Launch and Audience "ops teams" gives "Audience: ops teams".
   /// </summary>
   static DesignContext DesignContextOf(FilmBrief b, string folder) => new()
   {
      Folder = folder,
      Product = b.Product,
      Company = b.Company,
      Url = b.Url,
      Features = b.Features,
      Notes = string.Join(" · ", new[] { b.Launch, b.Audience.Length == 0 ? "" : "Audience: " + b.Audience }.Where(x => x.Length > 0)),
   };

   /// <summary>
   /// Counts approved boards whose Id is not listed as outdated in the coverage.
   /// </summary>
   static int ApprovedCount(ResolvedLock l, LockCoverage c) => BrandLock.ApprovedBoards(l).Count(x => !c.Outdated.Contains(x.Id));

   /// <summary>
   /// Installs approved boards into the folder, passing the outdated ids; if nothing installs, the
   /// board list is returned unchanged.
   /// </summary>
   static string UseApproved(ResolvedLock l, LockCoverage? coverage, string folder, string boardList, bool alone, RunLog runLog)
   {
      var gone = new HashSet<string>(coverage?.Outdated ?? []);
      string brand = BrandLock.InstallApprovedBoards(l, folder, gone);
      if (brand.Length == 0) return boardList;
      runLog.Note($"brand lock: {ApprovedCount(l, coverage ?? new LockCoverage())} approved boards in the film"
         + (alone ? " (no new boards designed)" : "") + (gone.Count == 0 ? "" : "; outdated (UI changed): " + string.Join(", ", gone.OrderBy(x => x, StringComparer.Ordinal))));
      // When alone, the lock's direction.md plus the installed boards replace the board list;
      // otherwise the boards are appended to it.
      return alone ? "MOTION LANGUAGE FOR THIS FILM:\n" + BrandLock.Read(l, "direction.md") + "\n\n" + brand : boardList + "\n\n" + brand;
   }

   public static string ResumeKey(FilmBrief b)
   {
      var l = BrandLock.Find(b);
      // The lock key and its LockedAt are folded into the resume key, so re-locking the brand
      // yields a different key than before.
      return FilmResume.Key(b, "make|lock:" + (l is not null ? l.Key + "@" + l.Lock.LockedAt : ""));
   }

   /// <summary>Looks for the newest unfinished folder for this exact brief — see FilmResume.cs.</summary>
   public static string? UnfinishedProject(string libraryFolder, string name, FilmBrief brief)
   {
      if (!Directory.Exists(libraryFolder)) return null;
      string key = ResumeKey(brief);
      string? best = null;
      DateTime newest = DateTime.MinValue;
      // Only folders named "<name> Film *.alletra" are considered.
      foreach (string dir in Directory.EnumerateDirectories(libraryFolder, name + " Film *.alletra"))
      {
         string composition = Path.Combine(dir, "composition");
         // Folders whose progress.json cannot resume under this key are skipped before loading
         // state.
         if (!FilmResume.CanResume(composition, key, "progress.json")) continue;
         var state = FilmResume.Load(composition, "progress.json");
         // Skips progress older than two days, folders that already hold recording.mp4, and
         // anything not newer than the best match so far.
         if (state is null || DateTime.UtcNow - state.Updated > TimeSpan.FromDays(2)
            || File.Exists(Path.Combine(dir, "recording.mp4")) || state.Updated <= newest) continue;
         newest = state.Updated;
         best = dir;
      }
      return best;
   }

   /// <summary>
   /// Replaceable hooks with public setters; the setter-only UsesFilmAgentTest property just writes
   /// usesFilmAgentOverride.
   /// </summary>
   public static Func<FilmBrief, string, Func<string, Task<string>>, Action<string, string, double>, Action<string>, CancellationToken, Task<Film>>? Fake { get; set; }
   public static Func<string, string, (double W, double H)?, double?, List<ScreenUpdate>, Action<string>, CancellationToken, Task>? ReviseFake { get; set; }
   public static Action<string>? UndoFake { get; set; }
   public static Func<string, Action<double>, CancellationToken, Task>? RenderMasterFake { get; set; }
   public static bool UsesFilmAgentTest { set { usesFilmAgentOverride = value; } }

   public record ScreenUpdate(string Id, string File);
   public record Film(string Folder, string Video);

   /// <summary>What we captured for one brand screen — just enough to tell the model what it may talk about.</summary>
   record AssetInfo(string Id, int Width, int Height, string Notes);

   /// <summary>
   /// Project-relative paths, mixing single files with the composition/assets directory.
   /// </summary>
   static readonly string[] VersionedFiles = ["composition/film.js", "composition/assets.js", "composition/ui.js", "composition/assets", "recording.mp4", "recording.mov"];

   public static IDesignPass DesignPass { get; set; } = new WindowsDesignPass();
   /// <summary>
   /// Serializer settings that write property names in camelCase.
   /// </summary>
   static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
   public static readonly string[] ShowpieceNames = ["calendar", "logo3d", "liveCaptions", "zoomDemo", "dragTo", "macroType", "aiWorking", "wall", "beforeAfter", "explode", "assemble", "timeRibbon", "progressCrawl", "clock", "orb", "daylight", "success", "panelFlip", "deck", "dock", "keys", "stage", "chaosToOrder", "converge", "oneToMany", "swarm", "become", "clickAt", "cascade", "presence", "blueprint", "tabGlide", "lightSweep", "cta", "wordmark"];

   /// <summary>
   /// Ten rubric criterion keys.
   /// </summary>
   static readonly string[] RubricKeys =
      ["one_idea", "focal", "brand", "believable", "reduction", "craft", "legible", "distinct", "continuity", "consistency"];

   /// <summary>
   /// Mutable state for one film run; System reads Mode and Catalog at call time, so both should be
   /// set before building the prompt.
   /// </summary>
   sealed class Run
   {
      public string System(string folder) => FilmPrompts.System(folder, Mode, Catalog.Item1, Catalog.Item2);
      public FilmMode Mode = FilmMode.Classic;
      public string BrandSummary = "";
      /// <summary>
      /// Starts with the same pair LoadCatalog returns on failure.
      /// </summary>
      public (string, string) Catalog = (BareCatalog, "");
      public string BoardList = "";
      public List<BespokeScreen> Designs = [];
      public HashSet<double> MidTransition = [];
   }
}
