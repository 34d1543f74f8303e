using Microsoft.UI.Dispatching;
using Alletra.App.Film;
using Alletra.Core;

namespace Alletra.App.UI.Recorder
{
    /// <summary>
    /// Everything between "you stopped recording" and a rendering film: find the
    /// change each click made, label it, hear what was said, then build the film
    /// from the ones you keep.
    /// </summary>
    internal sealed class RecordingLaunchModel
    {
        public enum Stage { Finding, Choosing, Writing }

        private readonly DispatcherQueue ui;
        private readonly CancellationTokenSource cancel = new();

        public Stage Phase { get; private set; } = Stage.Finding;
        /// <summary>Moments found, in order, as the extractor produces them.</summary>
        public List<RecordingMoment> Moments { get; } = [];
        public event Action? Changed;
        public event Action<RecordingMoment>? Arrived;
        public string? Error { get; private set; }
        public string Status { get; private set; } = "Finding the best moments in your recording…";

        public IReadOnlyList<CaptionWord> Transcript { get; }
        public ProjectBundle Bundle { get; }
        public string Product { get; set; } = "";
        public string Website { get; set; } = "";
        public string OwnWords { get; set; } = "";

        public RecordingLaunchModel(ProjectBundle bundle, DispatcherQueue ui)
        {
            Bundle = bundle;
            this.ui = ui;
            Transcript = bundle.Document.Captions ?? [];
            string name = bundle.Document.Name;
            if (!name.StartsWith("Recording", StringComparison.OrdinalIgnoreCase)) Product = name;
        }

        public bool HasTranscript => Transcript.Count > 0;
        public string Spoken => string.Join(" ", Transcript.Select(w => w.Text.Trim()).Where(w => w.Length > 0));
        public int SelectedCount => Moments.Count(m => m.Selected);

        /// <summary>
        /// Every state change is applied on the UI thread and followed by Changed, so listeners
        /// only see the model from that thread.
        /// </summary>
        void On(Action a) => ui.TryEnqueue(() => { a(); Changed?.Invoke(); });

        /// <summary>
        /// Tests can replace the labelling step with canned descriptions.
        /// Production leaves this null and labels through Claude.
        /// </summary>
        public static Func<IList<RecordingMoment>, Task>? TestLabels { get; set; }

        public void Start()
        {
            // Runs off the UI thread; nothing awaits this task, so every failure must be caught
            // inside.
            _ = Task.Run(async () =>
            {
                try
                {
                    var found = await MomentFrames.ExtractAsync(
                        Bundle, Path.Combine(Bundle.Folder, "launch-moments"), cancel.Token);
                    // One at a time rather than all at once, so the moments
                    // appear one after another instead of in a single burst.
                    foreach (var m in found)
                    {
                        On(() => { Moments.Add(m); Arrived?.Invoke(m); });
                        await Task.Delay(140, cancel.Token);
                    }
                    // An empty result still moves to Choosing so the screen leaves the finding
                    // stage and shows the error.
                    if (found.Count == 0)
                    {
                        On(() => { Error = "No clicks with a visible change were found in this recording."; Phase = Stage.Choosing; });
                        return;
                    }
                    On(() => Status = "Reading what each moment shows…");
                    // Labels are applied to the same objects already added to Moments, so they
                    // appear in place.
                    if (TestLabels != null) await TestLabels(found);
                    else await MomentFrames.Label(found, Product, cancel.Token);
                    On(() => Phase = Stage.Choosing);
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    CrashLog.Write("recording moments", ex);
                    On(() => { Error = "Couldn't read this recording's moments."; Phase = Stage.Choosing; });
                }
            });
        }

        /// <summary>
        /// Called from the UI, so it raises Changed directly instead of going through On.
        /// </summary>
        public void Toggle(RecordingMoment m) { m.Selected = !m.Selected; Changed?.Invoke(); }

        /// <summary>What the launch needs to know, ready to pass straight on.</summary>
        public LaunchBrief Continue()
        {
            Phase = Stage.Writing;
            Status = HasTranscript ? "Writing your script from what you said…" : "Preparing the Launch Creator…";
            Changed?.Invoke();
            var b = new LaunchBrief
            {
                Product = Product.Trim(),
                Website = Website.Trim(),
                FilmType = "product",
            };
            // Own words are set only when not blank, so an empty box leaves the brief's launch
            // text untouched.
            if (OwnWords.Trim().Length > 0) b.Launch = OwnWords.Trim();
            return RecordingMoments.Brief(Moments, Transcript, b);
        }

        /// <summary>
        /// The token is never reset, so a stopped model cannot be started again.
        /// </summary>
        public void Stop() => cancel.Cancel();
    }
}
