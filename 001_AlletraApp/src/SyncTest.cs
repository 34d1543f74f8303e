/*
 * Splits a test command into a verb and the rest of the text, then dispatches it. Team-project
 * verbs run first and need no editor. Every other verb acts on the model and ProjectSync of
 * EditorWindow.Last. Verbs return a Task the runner awaits: some complete at once or after a fixed
 * delay, while wait, share, comment and restore run on a worker and report through say. Describe
 * builds the one-line status that state and wait print. An unknown verb throws, and so does any
 * editor verb when no editor is open.
 */
using System.Text.Json;
using Alletra.App.Accounts;
using Alletra.App.Editor;
using Alletra.App.UI.Editor;
using Alletra.App.UI.Library;
using Alletra.Core;

namespace Alletra.App;

// The QA sidecar's view of cloud sync: the ProjectSync of the most recent
// editor window, driven through its own members.
internal static class SyncTest
{
    public static Task Run(string arg, Action<string> say, Func<nint, string, string> capture)
    {
        // The text is split at the first space only, so "zoom 1.5 3" gives cmd "zoom" and tail
        // "1.5 3". An empty arg yields cmd "", which falls through to the unknown-command throw.
        var sub = arg.Split(' ', 2, StringSplitOptions.TrimEntries);
        var cmd = sub[0];
        var tail = sub.Length > 1 ? sub[1] : "";
        // Decimal fields are parsed with the invariant culture, so "1.5" means the same on every
        // machine locale.
        var inv = System.Globalization.CultureInfo.InvariantCulture;

        var cloud = Cloud.Shared;

        // Team-project commands run without an editor open.
        switch (cmd)
        {
            // Open the library filtered to team projects.
            case "libteam":
                LibraryWindow.ShowForTest();
                LibraryWindow.Test.TestFilter("Team");
                // The caller awaits this delay, so the next command starts 1.5 s after the filter
                // is applied.
                return Task.Delay(1500);
            case "libfilter":
                LibraryWindow.Test.TestFilter(tail);
                return Task.Delay(800);
            case "teamlist":
                // Each project is reported as name, head version, status and whether a local copy
                // exists, joined with " | ", followed by the host's current error.
                say("team projects: " + string.Join(" | ", cloud.Projects.Select(p =>
                    $"{p.Name} v{p.HeadVersion} {p.Status} local={TeamProjectsHost.Projects.LocalCopy(p.Id) != null}"))
                    + " · error=" + TeamProjectsHost.Error);
                return Task.CompletedTask;
            case "teamopen":
                // The name must equal the whole tail. The first of any duplicates wins, and no
                // match throws.
                var tp = cloud.Projects.FirstOrDefault(p => p.Name == tail)
                    ?? throw new InvalidOperationException("no team project named " + tail);
                return TeamProjectsHost.OpenAsync(tp);
            default:
                break;
        }

        // Act on the last editor window that was opened.
        var window = EditorWindow.Last
            ?? throw new InvalidOperationException("no editor is open");
        // Everything below acts on the last-opened editor. With none open, the ?? above throws
        // before any verb runs.
        var model = window.Model;
        // Dbl throws FormatException on text that is not an invariant-culture number.
        var Dbl = (string s) => double.Parse(s, inv);
        // Sync may be null. Verbs written with sync?. then do nothing and complete at once.
        var sync = model.Sync;

        switch (cmd)
        {
            case "state":
                say(Describe(model));
                return Task.CompletedTask;

            case "wait":
            {
                // parts[0] waits for: synced | failed | local | viewonly |
                // shared | review; parts[1] is an optional limit in milliseconds.
                var parts = tail.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // The limit defaults to 15 000 ms and is parsed with the current culture.
                var limit = parts.Length > 1 ? int.Parse(parts[1]) : 15_000;
                return Task.Run(async () =>
                {
                    var start = DateTime.UtcNow;
                    var until = start.AddMilliseconds(limit);
                    // Hit re-reads model.Sync on every call, so a sync created during the wait is
                    // seen. A null sync never matches, and an unrecognised target counts as
                    // reached at once.
                    bool Hit() => model.Sync is { } s && parts[0] switch
                    {
                        "synced" => s.State is SyncState.Synced,
                        "failed" => s.State is SyncState.Failed,
                        "local" => s.State is SyncState.Local,
                        "viewonly" => s.State is SyncState.ViewOnly,
                        "shared" => s.IsShared,
                        "review" => s.Review is ReviewProgress.Done or ReviewProgress.Failed,
                        _ => true,
                    };
                    // Polls every 50 ms until the deadline. Hit is checked once more for the
                    // report, so a state reached right at the deadline still prints "reached".
                    while (DateTime.UtcNow < until && !Hit())
                        await Task.Delay(50);
                    say($"sync wait {parts[0]}: {(Hit() ? "reached" : "timed out")} · {Describe(model)}");
                });
            }

            case "share":
            {
                // Share with the named team (or the first non-personal one),
                // run on the dispatcher and awaited off it.
                var team = cloud.Teams.FirstOrDefault(t => tail.Length == 0 ? !t.Personal : t.Name == tail)
                    ?? cloud.Teams.First();
                return Task.Run(async () =>
                {
                    var done = new TaskCompletionSource();
                    // The share runs on the model's dispatcher queue. The TaskCompletionSource
                    // lets the worker await it, and it is set after both the success and the
                    // failure branch.
                    window.Model.DispatcherQueueRun(async () =>
                    {
                        try
                        {
                            await model.ShareWithTeamAsync(team);
                            say("sync share: ok");
                        }
                        catch (Exception e)
                        {
                            say("sync share: " + CloudMessages.Describe(e));
                        }
                        done.TrySetResult();
                    });
                    await done.Task;
                });
            }

            case "name":
                model.Edit(d => d.Name = tail);
                return Task.CompletedTask;

            case "zoom":
            {
                // start end — adds a zoom range to the document.
                var parts = tail.Split(' ');
                // Needs two numbers: "1.5 3" adds a range with Start 1.5 and End 3. A missing
                // second field throws.
                model.Edit(d => d.Zooms.Add(
                    new ZoomRange { Start = Dbl(parts[0]), End = Dbl(parts[1]) }));
                return Task.CompletedTask;
            }

            case "push":
                return sync?.PushAsync() ?? Task.CompletedTask;

            // Injects a synthetic event instead of contacting the cloud. A sync with no project id
            // sends Guid.Empty, and the tail must be an integer version.
            case "pull":
                // A project event for this project at the given version.
                sync?.HandleEvent(new TeamEvent.Project(
                    sync.ProjectId ?? Guid.Empty, int.Parse(tail), null, false));
                return Task.CompletedTask;

            case "present":
            {
                // A peer's presence: name|color|time, or "none".
                if (sync?.ProjectId is not { } pid)
                    return Task.CompletedTask;
                // The presence channel id is "project:" followed by the project GUID in lower
                // case.
                var sid = "project:" + pid.ToString().ToLowerInvariant();
                var p = tail.Split('|');
                // "none" leaves this object empty, which reports that no peer is connected.
                var connections = new System.Text.Json.Nodes.JsonObject();
                if (tail != "none")
                {
                    var meta = new System.Text.Json.Nodes.JsonObject
                    {
                        ["name"] = p[0],
                        ["color"] = p.Length > 1 ? p[1] : "#FF375F",
                    };
                    // The optional third field is a time, parsed with the invariant culture.
                    if (p.Length > 2) meta["time"] = double.Parse(p[2], inv);
                    // The connection key is fixed, so each call describes at most one peer, always
                    // under the same key.
                    connections["11111111-2222-3333-4444-555555555555"] =
                        new System.Text.Json.Nodes.JsonObject
                        {
                            ["metas"] = new System.Text.Json.Nodes.JsonArray(meta),
                        };
                }
                // Parse it back so the realtime client gets a JsonElement.
                var el = System.Text.Json.JsonDocument.Parse(connections.ToJsonString()).RootElement;
                cloud.Realtime.HandlePresence(sid, true, el);
                return Task.CompletedTask;
            }

            case "open":
                window.TestShareBar().Toggle();
                return Task.Delay(700);

            case "close":
                // Toggles only when the bar is open, so close on a closed bar leaves it closed.
                if (window.TestShareBar().IsOpen)
                    window.TestShareBar().Toggle();
                return Task.Delay(300);

            case "comments":
                // The flag is flipped first and the change raised afterwards, so listeners see the
                // new value.
                model.ShowComments = !model.ShowComments;
                model.RaiseSyncChanged();
                return Task.Delay(500);

            case "comment":
            {
                // text or text|time
                var p = tail.Split('|');
                // Without a sync the verb completes silently and prints nothing.
                if (sync is not { } s) return Task.CompletedTask;
                return Task.Run(async () =>
                {
                    try
                    {
                        // "note|12.5" posts "note" at time 12.5. Without a "|" the time is null.
                        await s.AddCommentAsync(p[0], p.Length > 1 ? Dbl(p[1]) : (double?)null);
                        say("sync comment: ok");
                    }
                    catch (Exception e)
                    {
                        say("sync comment: " + CloudMessages.Describe(e));
                    }
                });
            }

            case "history":
                model.RequestHistory();
                return Task.Delay(1200);

            case "restore":
                // The version comes from the tail. Failures, including a non-numeric tail, are
                // reported through say and not rethrown.
                return sync is { } rs
                    ? Task.Run(async () =>
                    {
                        try
                        {
                            await rs.RestoreAsync(int.Parse(tail));
                            say("sync restore: ok");
                        }
                        catch (Exception e)
                        {
                            say("sync restore: " + CloudMessages.Describe(e));
                        }
                    })
                    : Task.CompletedTask;

            case "link":
            {
                // kind|password-or-slug
                var p = tail.Split('|');
                // An unknown kind throws; the second field is the password only for Private and
                // the slug only for Public, and empty otherwise.
                var kind = Enum.Parse<LinkKind>(p[0], ignoreCase: true);
                // "private|secret" gives a Private link with password "secret" and an empty slug.
                // "public|demo" gives slug "demo" and an empty password.
                var options = new LinkOptions
                {
                    Kind = kind,
                    Password = kind == LinkKind.Private && p.Length > 1 ? p[1] : "",
                    Slug = kind == LinkKind.Public && p.Length > 1 ? p[1] : "",
                };
                // The target team is the link's team, else the cloud's current team, else the
                // first team in the list.
                var destination = sync?.Link.TeamId ?? cloud.TeamId
                    ?? cloud.Teams.First().Id;
                return sync is { } ls
                    ? ls.CreateLinkAsync(destination, options)
                    : Task.CompletedTask;
            }

            case "stop":
                sync?.StopSyncing();
                return Task.CompletedTask;

            case "shot":
                // Captures the editor window by handle. The tail is passed through unchanged, and
                // the capture's reply is printed.
                say(capture(window.WindowHandle, tail));
                return Task.CompletedTask;

            default:
                throw new InvalidOperationException("unknown sync command " + cmd);
        }
    }

    /// <summary>
    /// Returns "sync: none" when the model has no sync. Otherwise it returns one " · "-separated
    /// line covering state, project, collaborators, comments, links, review and document.
    /// </summary>
    public static string Describe(EditorModel model)
    {
        if (model.Sync is not { } s)
            return "sync: none";
        // States that carry data print it, with upload progress to two decimals. Any other state
        // prints its lower-cased type name, so Synced becomes "synced".
        var state = s.State switch
        {
            SyncState.Preparing p => "preparing " + p.Message,
            SyncState.Uploading u => $"uploading {u.Progress:0.00}",
            SyncState.Failed f => "failed " + f.Message,
            _ => s.State.GetType().Name.ToLowerInvariant(),
        };
        // A finished review shows its URL and a failed one its message. Any other review shows its
        // type name, and no review shows "-".
        var share = s.Review switch
        {
            ReviewProgress.Done d => "done " + d.Url,
            ReviewProgress.Failed f2 => "failed " + f2.Message,
            { } r => r.GetType().Name,
            null => "-",
        };
        // The project id is cut to its first 8 characters, or "-" when absent. The open-comment
        // count is taken from an enumerable with Count().
        return $"sync: {state} · project={s.ProjectId?.ToString()[..8] ?? "-"} v{s.Link.Version}"
            + $" · here=[{string.Join(", ", s.Collaborators.Select(c => c.Name))}]"
            + $" · comments={s.Comments.Count} open={s.OpenComments.Count()}"
            + $" · links={s.Shares.Count} · review={share}"
            + $" · name={model.Document.Name} zooms={model.Document.Zooms.Count}";
    }
}
