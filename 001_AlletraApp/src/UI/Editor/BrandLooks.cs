/*
 * Turns an approved launch film into its brand's kept look, and shows kept looks in two places: a
 * row on the export sheet and a card in Settings. The row's button runs KeepAsync on the project
 * folder, which renders sample frames of the composition and reads page and code facts. KeepAsync
 * then derives the lock through BrandLock and writes lock.json, lock.md and a copy of the film
 * into a per-brand folder under BrandLock.Root. The row's status text comes from a Binder, so the
 * busy flag and the kept-look check are read again on each refresh.
 */
using System.Text.Json;
using Alletra.App.Editor;
using Alletra.App.Film;
using Alletra.App.Render.Motion;
using Alletra.App.Theme;
using Alletra.Core.Film;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Alletra.App.UI.Editor;

using UI = Alletra.App.Theme.UI;

/// <summary>An approved launch film kept as its brand's locked look (<see cref="BrandLock"/>), for the brand's next films.</summary>
internal static class BrandLooks
{
    /// <summary>Only a launch film (a project with a composition) has a look to keep.</summary>
    public static bool CanKeepLook(EditorModel model) => BrandLock.On && model.CanRenderMaster;

    /// <summary>The export sheet's row: which look this film follows, and a button that keeps this one.</summary>
    public static UIElement KeepLookRow(EditorModel model, Binder b)
    {
        var composition = Path.Combine(model.Bundle.Folder, "composition");
        var status = UI.Wrap(UI.Text("", 11, null, Tokens.SecondaryText));
        // A local flag shared by the status binding and the button, so a second tap during a keep
        // is ignored and the status shows progress.
        var busy = false;
        b.Add(() => status.Text = busy ? "Keeping this look…"
            : BrandLock.ForComposition(composition) is { } used ? $"Made with {used.Lock.Brand}'s kept look."
            : "Approve this film's look, and the next film for this brand is made the same way.");
        var keep = UI.SecondaryButton("Keep This Look", async () =>
        {
            if (busy) return;
            // Refreshes at once so the status switches to the busy text before the render starts.
            busy = true; b.Refresh();
            try
            {
                // With CancellationToken.None nothing here cancels the keep; other failures are
                // logged against the composition folder and shown as a toast.
                var kept = await KeepAsync(model.Bundle.Folder, CancellationToken.None);
                model.ShowToast($"{kept.Lock.Brand}'s look is kept for its next films");
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                CrashLog.Write("keep brand look", e, composition);
                model.ShowToast("Couldn't keep this look: " + e.Message);
            }
            // Cleared after a success or a caught failure, then refreshed so the status shows
            // whether the film now follows a kept look.
            busy = false; b.Refresh();
        }, "lock");
        return UI.Row(status, keep);
    }

    /// <summary>Settings › General: every kept look, each with a way to forget it.</summary>
    public static UIElement SettingsCard()
    {
        var rows = BrandLock.All().Select(r =>
        {
            // Declared before it is assigned so the click lambda can dim and disable its own
            // button after clearing the lock; the row stays until the card is built again.
            Border forget = null!;
            forget = UI.SecondaryButton("Forget", () => { BrandLock.Clear(r); forget.IsHitTestVisible = false; forget.Opacity = 0.4; });
            // Falls back to the folder key when the lock has no brand name, and shows no subtitle
            // when LockedAt is empty.
            return SettingsChrome.Row(r.Lock.Brand.Length > 0 ? r.Lock.Brand : r.Key, forget,
                r.Lock.LockedAt.Length > 0 ? "Kept " + r.Lock.LockedAt : null, "lock", false);
        }).ToArray();
        // The hint text appears only when no look is kept.
        return SettingsChrome.Card("Brand looks",
            rows.Length == 0 ? "Keep a film's look from its export sheet, and the brand's next films follow it." : null, rows);
    }

    /// <summary>Derives the lock from the film, stores it with a copy of the film and marks the composition as using it.</summary>
    public static async Task<ResolvedLock> KeepAsync(string project, CancellationToken cancel)
    {
        var dir = Path.Combine(project, "composition");
        var brief = MotionDirector.FilmBrief(project);
        var film = File.ReadAllText(Path.Combine(dir, "film.js"));
        // The brand name is the brief's product, or its company when the product is empty; a logo
        // counts only if the brief names one and that file exists in the composition folder.
        var facts = new BrandLock.FilmFacts
        {
            Name = brief.Product.Length > 0 ? brief.Product : brief.Company,
            Website = brief.Url, Source = dir, Accent = brief.Accent,
            All = BrandLock.ReadCode(film), Own = BrandLock.ReadCode(BrandLock.OwnBoardsJs(dir)),
            HasLogoFile = !string.IsNullOrEmpty(brief.Logo) && File.Exists(Path.Combine(dir, brief.Logo)),
        };
        // The renderer opens at 1920 by 1080 and is disposed once frames and page facts are read,
        // before anything is written to disk.
        using (var r = await MotionRenderer.OpenAsync(dir, 1920, 1080, cancel))
        {
            var times = await BrandLockRuntime.MidTimes(r, cancel);
            var frames = new List<(byte[] Rgb, int W, int H)>();
            foreach (var (at, _) in times)
            {
                // One frame is read at each time from MidTimes; the second element of each pair is
                // not used here.
                var px = await r.FramePixelsAsync(at, cancel);
                // The renderer hands BGRA; the pixel facts read RGB first.
                for (int i = 0; i + 2 < px.Length; i += 4) (px[i], px[i + 2]) = (px[i + 2], px[i]);
                frames.Add((px, r.Width, r.Height));
            }
            facts.Frames = BrandLock.Pixels(frames);
            // The page script is called with the times as a JSON array, for example (1.5,4.2)
            // written as [1.5,4.2]; its result is a JSON string that holds JSON, so it is first
            // deserialized to a string, with {} when that gives null.
            var page = await r.Evaluate(FilmScripts.LockPageJs + "(" + JsonSerializer.Serialize(times.Select(t => t.At)) + ")", cancel);
            facts.Page = BrandLock.ParsePageFacts(JsonSerializer.Deserialize<string>(page) ?? "{}");
        }
        var (data, json, md) = BrandLock.Derive(facts, DateTime.Now.ToString("yyyy-MM-dd"));
        // The folder comes from the derived brand name, so two films whose brands give the same
        // key share one folder, and the later keep overwrites lock.json and lock.md.
        var folder = Path.Combine(BrandLock.Root, BrandLock.Key(data.Brand));
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "lock.json"), json.ToJsonString(BrandLock.Json));
        File.WriteAllText(Path.Combine(folder, "lock.md"), md);
        BrandLock.CopyEntry(dir, Path.Combine(folder, "film"));
        var kept = new ResolvedLock(data, folder, Path.GetFileName(folder));
        // The composition is marked only after the lock files and the film copy are written, so a
        // failure before this point leaves it unmarked.
        BrandLock.Mark(dir, kept);
        return kept;
    }
}
