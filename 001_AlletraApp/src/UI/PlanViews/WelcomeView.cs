using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Alletra.App.Theme;

namespace Alletra.App.UI.PlanViews;

/// <summary>
/// What an account holder sees once, the first time the app opens with Team active, whether they paid
/// for it or were invited. They didn't walk through a checkout or a plan compare, so without this they
/// have no idea what just unlocked.
/// </summary>
sealed class WelcomeView : StackPanel
{
    public WelcomeView(Plan plan, System.Action done)
    {
        Spacing = 22;
        Width = 520;
        Padding = new Thickness(40, 46, 40, 32);
        HorizontalAlignment = HorizontalAlignment.Center;

        // "The same everything Pro has" tells nobody anything, because they don't know what Pro has.
        // The first few of the actual limits already survive, so use those: real numbers, and no second
        // copy of them to fall out of date.
        var limits = PlanInfo.Facts(plan).Skip(1).Select(f => $"{f.Value} {f.Label.ToLowerInvariant()}");
        // Limits come first and highlights only fill what's left, with six rows at most. For
        // example, four limits and five highlights give the four limits plus the first two
        // highlights.
        var facts = limits.Concat(PlanInfo.Highlights(plan)).Take(6).ToList();

        var hero = PlanKit.Hero("sparkles");

        var heading = Theme.UI.Text($"Welcome to {PlanInfo.Title(plan)}", 28, Theme.UI.Bold);
        heading.HorizontalAlignment = HorizontalAlignment.Center;

        // There are three cases here. A single seat gets the plain line. A multi-seat plan whose
        // shared workspace is missing or on another plan gets the shared-workspace line. Only a
        // workspace already on this plan is pointed at inviting people.
        var sub = PlanInfo.Seats(plan) <= 1 || Billing.Shared.Workspace?.Plan != plan
            ? PlanInfo.Seats(plan) <= 1 ? "Everything's unlocked. Here's what's new." :
              $"Everything's unlocked for you. Your other seats work in a shared workspace with {PlanInfo.Title(plan)}."
            : "Everything's unlocked. Invite people from Settings → People.";
        var subtitle = PlanKit.Centered(sub, 13, null, 400);

        var head = Theme.UI.VStack(6, heading, subtitle);
        // The heading, every row and the button start invisible and are only revealed by the
        // Loaded handler below, so anything added here without a fade stays hidden.
        head.Opacity = 0;

        var list = Theme.UI.VStack(9);
        // The rows are kept in their own list so they can be faded one by one, in order.
        var rows = new List<FrameworkElement>();
        foreach (var fact in facts)
        {
            var row = PlanKit.Checkmarks(new[] { fact }, 13);
            row.Opacity = 0;
            rows.Add(row);
            list.Children.Add(row);
        }
        list.MaxWidth = 360;
        list.HorizontalAlignment = HorizontalAlignment.Center;

        // One action, not three. "Browse the help", "keyboard shortcuts" and "make your first film" all
        // served the same person and the same second: get them making. Help is one click from routine
        // wherever you're editing, and leading with it told somebody who is in exactly the right place
        // that they were not there.
        var go = PlanKit.WideAccent("Start creating", done, 300);
        go.Opacity = 0;

        Children.Add(hero);
        Children.Add(head);
        Children.Add(list);
        Children.Add(go);

        // Staged rather than all appearing at once, because a header plus a six row list arriving
        // together reads as a not-yet-painted screen. This is the one view where a second of
        // deliberate pacing is the point of the view existing at all.
        Loaded += async (_, _) =>
        {
            // With six rows, the heading fades at 0.5s and the rows at 0.8s, 0.91s and so on up to
            // 1.35s. The button fades at 1.46s.
            await Task.Delay(500);
            Motion.Fade(head, 1, 0.15);
            await Task.Delay(300);
            foreach (var row in rows)
            {
                Motion.Fade(row, 1, 0.25);
                await Task.Delay(110);
            }
            Motion.Fade(go, 1, 0.15);
        };
    }
}
