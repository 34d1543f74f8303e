using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Alletra.Core;


// The state of the Create sheet, and the run behind it — ready to show before the
// view that draws it exists. It works through the same code everywhere else does:
// the writer writes a design, the image maker finds an image, and what comes back
// is presented with the notes it was given and a drag of its length over the
// timeline. Turning an option into a clip is one more step, and the caller's.

namespace Alletra.App.AiCreate;

internal sealed class AiCreateModel
{
    /// <summary>
    /// Opening on an existing clip overrides the request's mode and kind with what the clip itself
    /// was made as, so a re-make stays the same sort of piece.
    /// </summary>
    public AiCreateModel(AiCreateRequest request, OverlayClip clip)
    {
        Editing = request.Editing;
        Mode = request.Mode;
        Kind = request.Kind;
        if (clip is not null)
        {
            if (clip.Media?.AiFolder is not null)
            {
                Mode = AiCreateMode.Motion;
                // An AiKind that no longer parses falls back to the enum's default kind rather
                // than failing the sheet.
                Kind = AiComponentKinds.Parse(clip.Media.AiKind) ?? default;
                // The part of the notes the person gave — not the look the maker added after.
                Prompt = (clip.Media.AiPrompt is { } p && !p.StartsWith("screen:", StringComparison.Ordinal)) ? p : "";
                // A motion clip's own duration becomes the starting length, so re-making it keeps
                // its timing unless dragged.
                Length = clip.Duration;
            }
            else if (clip.Design is { } d)
            {
                Mode = AiCreateMode.Design;
                Kind = d.FullBleed ? AiComponentKind.Slide : AiComponentKind.LowerThird;
            }
        }
    }

    /// <summary>Clip to re-make.</summary>
    public System.Guid? Editing { get; }

    /// <summary>What's being made.</summary>
    public AiCreateMode Mode { get; set; }

    /// <summary>The shape of it.</summary>
    public AiComponentKind Kind { get; set; }

    // What's wanted, in your words.
    public string Prompt { get; set; } = "";

    // The instruction for changing what's selected.
    public string Change { get; set; } = "";

    /// <summary>
    /// A picture brought in to make from, or the sketch the Apple Pencil drew — composed
    /// into one picture either way. Null when there isn't one.
    /// </summary>
    public byte[]? Reference { get; private set; }

    /// <summary>True when that's the sketch rather than a picture brought in.</summary>
    public bool ReferenceIsSketch { get; private set; }

    // How long the ones that play over time run, in seconds; dragged over the timeline.
    public double Length { get; set; } = 4;

    // What came back, and what's selected.
    public List<AiOption> Options { get; } = [];
    public string? Selected { get; set; }

    /// <summary>Said when there's something it can't do anything about.</summary>
    public string? Error { get; private set; }

    // Progress. What they're reading while it works.
    public List<string> Steps { get; } = [];

    // A status up to its ellipsis, so later updates of the same step replace it.
    static string UpToDot(string s) => s.Split('…')[0];

    /// <summary>
    /// The sheet's own failures and invalid operations carry readable messages; anything else is
    /// reduced to its innermost exception's message.
    /// </summary>
    static string Friendly(Exception e) => e is AiCreateFailure || e is InvalidOperationException ? e.Message : e.GetBaseException().Message;

    void SetStatus(string? status)
    {
        Status = status;
        if (status is not null)
        {
            var stages = UpToDot(status);
            // Statuses sharing the text before the ellipsis replace the last step, so "Designing…
            // 2 of 3" updates one line instead of stacking; a new stage adds a line.
            if (Steps.Count > 0 && UpToDot(Steps[^1]) == stages) Steps[^1] = status; else Steps.Add(status);
        }
        Notify();
    }

    /// <summary>Now telling you about it.</summary>
    public string? Status { get; private set; }

    /// <summary>
    /// How many are served up to be looked at: three for a design, two otherwise.
    /// </summary>
    public int Expected { get; private set; }

    public bool PickedKind { get; set; }
    public bool PickedMode { get; set; }

    /// <summary>True while there's anything going on at all.</summary>
    public bool Working => Status is not null;

    /// <summary>Stands in for the image maker in the checks — set by the harness, nowhere else.</summary>
    public static Func<string, Task<byte[]>>? TestImages { get; set; }

    /// <summary>
    /// The test hook counts as having a key, and only the Images mode needs an image provider at
    /// all.
    /// </summary>
    public bool HasKey => TestImages is not null
        || Mode != AiCreateMode.Images
        || Alletra.App.Claude.AiServices.Images.Plan(Alletra.App.Claude.AiServices.Integrations.PreferredImage).Count > 0;
    bool HasKeyOld =>
        Mode != AiCreateMode.Images || Alletra.App.Claude.AiServices.Images.Plan(Alletra.App.Claude.AiServices.Integrations.PreferredImage).Count > 0;
    /// <summary>
    /// A reference picture alone is enough to generate from, with an empty prompt.
    /// </summary>
    public bool CanGenerate => !Working && (Prompt.Trim().Length > 0 || Reference is not null);

    /// <summary>A picture brought in to make from, or what came from the Pencil.</summary>
    public void SetReference(byte[]? bytes, bool sketch = false)
    {
        Reference = bytes;
        ReferenceIsSketch = sketch;
        Notify();
    }

    /// <summary>
    /// Works out, from what was typed, the shape of the thing and how it's made
    /// <em>unless the person already picked it</em>. Only ever a default; a pick always wins.
    /// </summary>
    public void Understand()
    {
        // A kind or mode the person picked is never overwritten by the guess; the mode guess uses
        // the kind as it stands after this line.
        if (!PickedKind) Kind = AiUnderstand.GuessKind(Prompt);
        if (!PickedMode) Mode = AiUnderstand.GuessMode(Prompt, Kind);
        Notify();
    }

    /// <summary>Stops whatever is running.</summary>
    public void Cancel()
    {
        // Cancelling only signals the token; the run's own finally clears the status again, which
        // is harmless.
        cancel?.Cancel();
        SetStatus(null);
    }

    public void Generate(Alletra.App.Editor.EditorModel editor)
    {
        var feature = Mode == AiCreateMode.Images ? Feature.Images : Mode == AiCreateMode.Design ? Feature.DesignLayers : Feature.MotionGraphic;
        // Nothing is cleared or started when billing refuses, so the previous results stay on
        // screen.
        if (!CanGenerate || !Billing.Shared.Allows(feature)) return;
        // Everything the run needs is copied now, so edits to the sheet while it works don't
        // change what is being made.
        var prompt = Prompt; var kind = Kind; var mode = Mode; var reference = Reference;
        var sketch = ReferenceIsSketch; var length = Length; var brand = editor.Brand;

        Error = null;
        Steps.Clear();
        lock (Options) Options.Clear();
        Selected = null;
        // Motion and Images both expect two.
        Expected = mode == AiCreateMode.Design ? 3
            : mode == AiCreateMode.Motion ? 2 : 2;
        SetStatus(mode == AiCreateMode.Design ? "Designing…" : mode == AiCreateMode.Images ? "Generating images…" : "Writing the animation…");

        // Each run keeps its own source; a later run replaces the field, so Cancel only reaches
        // the newest one.
        var source = cancel = new System.Threading.CancellationTokenSource();
        // Fire and forget: every failure is caught inside Run and surfaced through Error.
        _ = Run();
        async Task Run()
        {
            try
            {
                var token = source.Token;
                await AiFeature.WithValueAsync<int>(mode == AiCreateMode.Images ? "images" : mode == AiCreateMode.Design ? "design_layers" : "motion_graphic", async () =>
                {
                    if (mode == AiCreateMode.Images) await MakeImages(prompt, token);
                    else if (mode == AiCreateMode.Design)
                    {
                        var writer = new AiDesigner(Alletra.App.Claude.AiServices.Claude, editor.DesignPreviewer);
                        await writer.MakeAsync(prompt, kind, reference, sketch, brand, 3, progress: SetStatusFromWork,
                            each: r => Arrive(new AiOption.Design(r)), cancel: token);
                    }
                    else await AiMotionMaker.Current.MakeAsync(
                        new MotionRequest(prompt, kind, reference, sketch, brand,
                            Duration: length, ProjectFolder: editor.Bundle.Folder),
                        SetStatusFromWork,
                        each: (i, c) => Arrive(new AiOption.Motion(c, AiMotionMaker.Current.DirectionName(prompt, i))),
                        cancel: token);
                    return 0;
                });
                // Arrive normally selects already; this covers a selection cleared while the run
                // was going.
                if (Selected is null && Options.Count > 0) Selected = Options[0].Id;
                // Usage is counted only when something came back and the run wasn't cancelled.
                if (Options.Count > 0 && !token.IsCancellationRequested)
                    await Billing.Shared.CountTryAsync(feature);
            }
            catch (OperationCanceledException) { }
            catch (Exception e) { Error = Friendly(e); }
            finally { SetStatus(null); }
        }
    }

    /// <summary>Runs the image maker and presents each picture the moment it's there.</summary>
    async Task MakeImages(string prompt, System.Threading.CancellationToken token)
    {
        var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "alletra-ai-images");
        System.IO.Directory.CreateDirectory(folder);
        var provider = Alletra.App.Claude.AiServices.Integrations.PreferredImage;

        // Two at once from the same provider. One that doesn't come back doesn't throw
        // away the other.
        var jobs = Enumerable.Range(0, 2).Select(async i =>
        {
            var bytes = TestImages is not null
                ? await TestImages(prompt)
                : await Alletra.App.Claude.AiServices.Images.GenerateAsync(prompt, provider, cancel: token);
            // The first two PNG signature bytes decide the extension; anything else is saved as
            // jpg.
            var png = bytes.Length > 1 && bytes[0] == 0x89 && bytes[1] == 0x50;
            // The name is cut to fifteen characters, so ten hex digits of the Guid, then the job
            // index keeps the pair apart.
            var path = System.IO.Path.Combine(folder, $"ai-image-{Guid.NewGuid():N}"[..15] + $"-{i}." + (png ? "png" : "jpg"));
            await System.IO.File.WriteAllBytesAsync(path, bytes, token);
            Arrive(new AiOption.Image(path, ImageProviders.Title(provider)));
        }).ToList();
        Exception? first = null;
        foreach (var job in jobs)
        {
            try { await job; }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception e) { first ??= e; }
        }
        // Only a failure when none came back.
        if (Options.Count == 0 && first is not null) throw first;
    }

    void SetStatusFromWork(string s) => SetStatus(s);

    void Arrive(AiOption option)
    {
        // Image jobs may arrive concurrently, so the list is only touched under this lock.
        lock (Options)
        {
            if (Options.Any(o => o.Id == option.Id)) return;   // already shown
            Options.Add(option);
            // The first arrival is selected, and a selection is never taken from one already
            // there.
            if (Selected is null || Options.Count == 1) Selected = option.Id;
        }
        Notify();
        Arrived?.Invoke(option);
    }

    /// <summary>
    /// Changes what's selected by the instruction in the change field, so what comes back
    /// reads as the same piece, with that. With nothing selected, the clip being re-made
    /// is changed instead.
    /// </summary>
    public void ApplyChange(Alletra.App.Editor.EditorModel editor)
    {
        var instruction = Change.Trim();
        // One change at a time, and never while a generation runs.
        if (instruction.Length == 0 || Working) return;
        var brand = editor.Brand;
        var kind = Kind;
        // The choice, not the first to arrive — it may scroll off by now.
        var current = Options.FirstOrDefault(o => o.Id == Selected);
        var clip = Editing is { } id ? editor.Editor.Layers.FirstOrDefault(o => o.Id == id) : null;
        // The original reference goes with the instruction.
        var reference = Reference;
        var prompt = Prompt;

        Error = null;
        SetStatus("Changing it…");
        var source = cancel = new System.Threading.CancellationTokenSource();
        _ = new Func<Task>(async () =>
        {
            try
            {
                var token = source.Token;
                AiOption? result = null;
                var writer = new AiDesigner(Alletra.App.Claude.AiServices.Claude, editor.DesignPreviewer);
                // The kind of the selection decides which maker refines it; each refine keeps the
                // original reference alongside the instruction.
                if (current is AiOption.Design d)
                    result = new AiOption.Design(await writer.RefineAsync(d.Result.Spec, instruction, kind, reference, brand, token));
                else if (current is AiOption.Motion m)
                    result = new AiOption.Motion(await AiMotionMaker.Current.RefineAsync(m.Component, instruction, kind, brand,
                        progress: SetStatusFromWork, cancel: token), "Edited");
                else if (current is AiOption.Image)
                {
                    // A new picture from the first notes with the instruction added.
                    var bytes = TestImages is not null ? await TestImages(prompt)
                        : await Alletra.App.Claude.AiServices.Images.GenerateAsync(prompt + ". " + instruction, Alletra.App.Claude.AiServices.Integrations.PreferredImage, cancel: token);
                    var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "alletra-ai-images");
                    System.IO.Directory.CreateDirectory(folder);
                    var path = System.IO.Path.Combine(folder, $"ai-image-{Guid.NewGuid():N}"[..15] + ".png");
                    await System.IO.File.WriteAllBytesAsync(path, bytes, token);
                    result = new AiOption.Image(path, ImageProviders.Title(Alletra.App.Claude.AiServices.Integrations.PreferredImage));
                }
                else if (current is null)
                {
                    // With nothing selected, the clip being re-made is refined; a clip that is
                    // neither design nor motion gives no result and nothing changes.
                    if (clip?.Design is { } cd)
                        result = new AiOption.Design(await writer.RefineAsync(AiDesignSpec.From(clip, cd), instruction, kind, reference, brand, token));
                    else if (clip?.Media?.AiFolder is not null)
                        result = new AiOption.Motion(await AiMotionMaker.Current.RefineFromClipAsync(editor.Bundle.Folder, clip, instruction, kind, brand,
                            progress: SetStatusFromWork, cancel: token), "Edited");
                }
                if (result is not null)
                {
                    // The refined option goes first and becomes the selection, ahead of what it
                    // came from.
                    lock (Options) Options.Insert(0, result);
                    Selected = result.Id;
                    Change = "";
                    Notify();
                    Arrived?.Invoke(result);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception e) { Error = Friendly(e); }
            finally { SetStatus(null); }
        })();
    }

    public void Use(AiOption option, Alletra.App.Editor.EditorModel editor)
    {
        switch (option)
        {
            // A design replaces the clip being re-made in place, or is added fresh when there
            // isn't one.
            case AiOption.Design d: if (Editing is { } a) editor.ReplaceDesign(a, d.Result.Template); else editor.AddDesign(d.Result.Template); break;
            case AiOption.Motion m: editor.AddAiMotion(m.Component, Kind, Editing); break;
            case AiOption.Image i: _ = editor.ImportMedia([i.Path]); break;
        }
    }

    /// <summary>
    /// Keeps the creation in the reusable library rather than only in this project.
    /// </summary>
    public void Save(AiOption option, Alletra.App.Editor.EditorModel editor)
    {
        switch (option)
        {
            case AiOption.Design d:
                // A design is kept as its look, with the kind and the words to find it by again.
                AiTemplates.Store.SaveDesign(d.Result.Spec, Kind, Prompt);
                break;
            case AiOption.Motion m:
                AiTemplates.Store.SaveMotion(m.Component.Folder, m.Component.Name, Kind, m.Component.Duration, m.Component.Prompt);
                break;
            // Images aren't kept as templates, so they are never marked saved.
            default: return;
        }
        Saved.Add(option.Id);
        editor.ShowToast("Saved to My templates");
        Notify();
    }

    // ---- state ------------------------------------------------------------

    System.Threading.CancellationTokenSource? cancel;
    public HashSet<string> Saved { get; } = [];
    public event Action? Changed;
    public event Action<AiOption>? Arrived;
    void Notify() => Changed?.Invoke();
}
