/*
 * Connects the editor's export hooks and the export sheet's progress event to ExportJob.Current,
 * matched by model reference. The flag keeps repeated Install calls from adding the progress
 * handler twice.
 */
using Microsoft.UI.Xaml;
using Alletra.App.Editor;

namespace Alletra.App.UI.Editor;

/// <summary>Wires the editor's export hooks to the real <see cref="ExportJob"/>.
/// Call once.</summary>
internal static class ExportGlue
{
    static bool installed;

    public static void Install()
    {
        if (installed) return;
        installed = true;

        EditorWindow.IsExporting = m => ExportJob.Current is { IsRunning: true } j && ReferenceEquals(j.Model, m);

        EditorWindow.ExportInBackground = _ => { };
        EditorWindow.StopExport = m => { if (ExportJob.Current is { } j && ReferenceEquals(j.Model, m)) j.Cancel(); };

        ExportSheet.ExportProgress += p =>
        {
            if (ExportJob.Current is not { Model: { } m } job) return;
            // A null progress marks the end of a job, so the badge comes from its final state and
            // the bar is shown full.
            EditorWindow.SetExportProgress(m,
                p is not null ? ExportBadge.Running
                : job.State switch
                {
                    ExportJob.Phase.Finished => ExportBadge.Done,
                    ExportJob.Phase.Failed => ExportBadge.Failed,
                    _ => ExportBadge.Idle,
                },
                p ?? 1);
        };
    }
}
