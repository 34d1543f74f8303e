using Alletra.App.Transcription;
using Alletra.App.UI.Editor;
using Alletra.Core;
using Microsoft.UI.Dispatching;

namespace Alletra.App.Recording;

/// <summary>Turns what was transcribed during a take into the project's captions once the take
/// is saved, so the editor opens with them and needs no second pass over the audio.</summary>
internal static class LiveCaptions
{
    /// <summary>Gives the take's words to the project (its open editor, else its file); owns and disposes take and engine.</summary>
    public static void Finish(string folder, LiveTranscript take, LocalTranscriber.LiveEngine engine, double videoStart)
    {
        var ui = DispatcherQueue.GetForCurrentThread();
        _ = Task.Run(async () =>
        {
            try
            {
                var words = await take.FinishAsync(videoStart);
                if (words.Count == 0) return;
                void Apply()
                {
                    try
                    {
                        if (EditorWindow.ForFolder(folder) is { } open)
                        {
                            if (open.Model.Bundle.Document.Captions is null) open.Model.Editor.SetCaptions(words);
                        }
                        else Save(folder, words);
                    }
                    catch (Exception ex) { CrashLog.Write("live captions", ex, folder); }
                }
                // The editor's model lives on the UI thread; without one (the self-test) it runs here.
                if (ui is null || !ui.TryEnqueue(Apply)) Apply();
            }
            catch (Exception ex) { CrashLog.Write("live captions", ex, folder); }
            finally
            {
                take.Dispose();
                engine.Dispose();
            }
        });
    }

    /// <summary>Writes <paramref name="words"/> into the project file as its captions, unless it has some already.</summary>
    internal static void Save(string folder, List<CaptionWord> words)
    {
        var bundle = ProjectBundle.Load(folder);
        if (bundle.Document.Captions is not null) return;
        bundle.Document.Captions = words;
        bundle.Save();
    }
}
