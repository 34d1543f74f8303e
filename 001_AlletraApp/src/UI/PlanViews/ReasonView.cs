using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI.Text;
using Alletra.App.Theme;
using Alletra.Core;

namespace Alletra.App.UI.PlanViews;

/// <summary>
/// The plans sheet aimed at a reason rather than at everything: a tapped lock, a tested AI button, a
/// spent credit pool, an export with nothing left to pay for. A free user isn't shopping; they hit a
/// wall and want to know how to get past it, so the headline names the wall, the body explains it and
/// gives an amount, and the button prices the thing they tapped instead of presenting a comparison.
/// </summary>
sealed class ReasonView : StackPanel
{
    readonly UpgradeReason reason;
    readonly System.Action compare;
    readonly Billing billing = Billing.Shared;
    readonly Cloud cloud = Cloud.Shared;
    Feature? Feature => reason switch
    {
        UpgradeReason.ForFeature f => f.Feature,
        UpgradeReason.TriesUsed t => t.Feature,
        UpgradeReason.SignIn s => s.Feature,
        UpgradeReason.RecordingLimit => Core.Feature.Recording,
        UpgradeReason.Seats => Core.Feature.Seats,
        UpgradeReason.Films => Core.Feature.LaunchFilm,
        UpgradeReason.StorageFull => Core.Feature.StorageSpace,
        UpgradeReason.Export e => e.Height >= 2160 ? Core.Feature.Export4K : Core.Feature.Export2K,
        _ => null,
    };

    /// <summary>What the free plan already shows under the wall: the plan that comes with what was asked for.</summary>
    Plan OfferPlan
    {
        get
        {
            var unlocks = Feature is { } f ? FeatureInfo.Unlocks(f) : Plan.Creator;
            var next = Enum.GetValues<Plan>().FirstOrDefault(p => p > billing.Plan, Plan.Team);
            return unlocks > next ? unlocks : next;
        }
    }

    string Symbol => reason switch
    {
        UpgradeReason.Credits => "bolt.circle",
        UpgradeReason.SignIn or UpgradeReason.SignInToRecord => "person.crop.circle.badge.plus",
        _ => Feature is { } f ? FeatureInfo.Symbol(f) : null,
    } ?? "sparkles";

    string Headline => reason switch
    {
        UpgradeReason.Plans => "Choose your plan",
        UpgradeReason.ForFeature f => FeatureInfo.Title(f.Feature),
        UpgradeReason.TriesUsed t => t.Feature == Core.Feature.LaunchFilm ? "You've made your free Launch Film"
            : "You've used your free " + (t.Feature == Core.Feature.MotionGraphic ? "motion graphics" : FeatureInfo.Title(t.Feature).ToLowerInvariant()),
        UpgradeReason.Credits => billing.IsPaid ? "You need more credits" : "You've used your free credits",
        UpgradeReason.SignIn => "Sign in to use Alletra's AI",
        UpgradeReason.SignInToRecord => "Sign in to keep recording",
        UpgradeReason.Films => "You've made this month's Launch Films",
        UpgradeReason.StorageFull => "Your cloud storage is full",
        UpgradeReason.Export e => $"{PlanInfo.Resolution(e.Height)} exports come with {PlanInfo.Title(PlanInfo.Exporting(e.Height))}",
        UpgradeReason.RecordingLimit => $"You've recorded {PlanInfo.FreeRecordingLimit}, the free limit",
        _ => "Every seat is taken",
    };

    /// <summary>When an allowance refills, so spending it isn't something that's just over.</summary>
    static string Resets(DateTimeOffset? at) => at is { } when ? $" More arrive on {when.LocalDateTime:MMMM d}." : "";

    string Detail => reason switch
    {
        UpgradeReason.Plans => "Upgrade or change your plan.",
        UpgradeReason.ForFeature f => FeatureInfo.Pitch(f.Feature),
        UpgradeReason.TriesUsed t => t.Feature == Core.Feature.LaunchFilm
            ? "Creator makes a Launch Film every month, Pro makes 3 and Team makes 5. " + FeatureInfo.Pitch(t.Feature)
            // “Credits this is built on” stops somebody short of the unlock they're being shown.
            : $"Every paid plan makes them with its monthly AI credits (about {FeatureInfo.TypicalCredits(t.Feature) ?? 15} credits each). {FeatureInfo.Pitch(t.Feature)}",
        UpgradeReason.Credits c =>
            (billing.Balance is { } left ? $"You have {left} credit{(left == 1 ? "" : "s")}" : "Your credits are spent")
            + (c.Needed is { } needed ? $", and this needs about {needed}" : "") + "." + Resets(billing.Pool?.Credits.ResetsAt),
        UpgradeReason.SignIn => $"It's free: new accounts get a Launch Film to try and {PlanCatalog.Numbers(Plan.Free).WelcomeCredits} AI credits. Your projects stay on your PC.",
        UpgradeReason.SignInToRecord => $"You've made {3} recordings. Sign in to keep going: it's free, unlimited videos on every plan, and your projects stay on your PC. You also get a Launch Film to try and {PlanCatalog.Numbers(Plan.Free).WelcomeCredits} AI credits.",
        UpgradeReason.Films => $"Your {PlanInfo.Title(billing.Pool?.Plan ?? billing.Plan)} plan's films are used." + Resets(billing.Pool?.Credits.ResetsAt) + " Buy one now, or move up for more every month.",
        UpgradeReason.StorageFull s => (((s.Team is { } id ? new[] { billing.Workspace, billing.Personal }.FirstOrDefault(x => x?.Team == id) : null)
                    ?? billing.Workspace ?? billing.Personal)?.Storage is { } storage
                ? "You're using " + ByteFormat.Decimal(storage.Used) + (storage.Limit is { } limit ? " of " + ByteFormat.Decimal(limit) : "") + "." : "")
            + " New uploads and share links wait for room; nothing was deleted. Add storage, or free up space in Storage & Trash.",
        UpgradeReason.Export e => $"Your plan exports up to {PlanInfo.Resolution(PlanInfo.ExportHeight(billing.Plan))}. {PlanInfo.Title(PlanInfo.Exporting(e.Height))} exports in {PlanInfo.Resolution(PlanInfo.ExportHeight(PlanInfo.Exporting(e.Height)))}, with no branding.",
        UpgradeReason.RecordingLimit => "Your recording is saved and ready to edit. Every paid plan records as long as you like and exports without any Alletra branding.",
        UpgradeReason.Seats s =>
            $"{(billing.Workspace is { Team: var id, Interval: "year" } && id == s.Team ? $"Add a seat (${PlanInfo.SeatYearly(Plan.Team)} a year)" : $"Add a seat (${PlanInfo.SeatMonthly(Plan.Team)} a month)")} to invite another person. Viewers are always free.",
        _ => $"Add a seat (${PlanInfo.SeatMonthly(Plan.Team)} a month) to invite another person. Viewers are always free.",
    };

    // Token-spending reasons turn the sheet into a small store: a pack to buy, then the action below.
    UIElement Action() => reason switch
    {
        UpgradeReason.SignIn or UpgradeReason.SignInToRecord => Theme.UI.VStack(10,
            PlanKit.WideAccent("Create Free Account", () =>
            {
                // Say WHAT was asked for. A bare "Sign In" popup after tapping Record reads as the app
                // having moved on to something else, which is exactly how recording gets abandoned.
                var note = reason is UpgradeReason.SignInToRecord
                    ? "Sign in to keep recording. It's free, and your projects stay on your PC."
                    : null;
                billing.Upgrade = null;
                Accounts.SignInWindow.Show(note, Accounts.SignInView.Start.Create);
            }, 320),
            // An existing account is one tap to get back in, and burying that behind "Create" made
            // people create duplicates instead.
            PlanKit.Link("I have an account: Sign In", () =>
            {
                billing.Upgrade = null;
                Accounts.SignInWindow.Show(start: Accounts.SignInView.Start.SignIn);
            }, 12.5)),
        // A signed-in user already has a plan, so a pack of a month is far cheaper than jumping a plan
        // (and, unlike a plan change, it never forfeits what's left of the current month). A free user
        // still sees the picker, because their fix is a subscription.
        UpgradeReason.Credits when billing.IsPaid => new CreditPacks(),
        // The same rule for films: a free user's fix is a subscription, and a paid one who is out can
        // have more tomorrow by adding one.
        UpgradeReason.Films when (billing.Pool?.Plan ?? billing.Plan) != Plan.Free =>
            new FilmPacks(Enum.GetValues<Plan>().Cast<Plan?>()
                .FirstOrDefault(p => p > (billing.Pool?.Plan ?? billing.Plan))),
        // A team that's out of room can be one step away in one place: another block of storage,
        // right where they ran out. From Billing it say the same unfixable thing.
        UpgradeReason.StorageFull s when (billing.Managed?.Plan ?? Plan.Free) != Plan.Free =>
            new StorageAdder(s.Team),
        UpgradeReason.Seats s => new SeatAdder(s.Team),
        _ => new OfferCard(
            OfferPlan,
            Feature is { } f ? FeatureInfo.Offer(f, OfferPlan) : null),
    };

    public ReasonView(UpgradeReason reason, System.Action compare)
    {
        this.reason = reason;
        this.compare = compare;
        Spacing = 20;
        Width = 520;
        Padding = new Thickness(36, 44, 36, 26);
        HorizontalAlignment = HorizontalAlignment.Center;
        Children.Add(PlanKit.Hero(Symbol));
        // Left, because the detail is a paragraph and a full block of it was set centred, which is
        // the one thing reading is least able to forgive. The pitch sits with the name it explains
        // rather than halfway down the body, so the heading and its explanation read as one unit.
        var heading = Theme.UI.Text(Headline, 23, Theme.UI.Bold);
        heading.TextAlignment = TextAlignment.Left;
        heading.TextWrapping = TextWrapping.Wrap;
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        Children.Add(Theme.UI.VStack(8, heading, PlanKit.Centered(Detail, 13, null, 400)));
        Children.Add(Action());
        // For somebody about to sign up, the comparison is the thing most likely to take them somewhere
        // else instead, which is the whole foot of the plans sheet.
        var signingIn = reason is UpgradeReason.SignInToRecord or UpgradeReason.SignIn;
        Children.Add(signingIn ? PlanKit.Link("See what each plan includes", compare, 11) : PlanKit.Footer(reason is UpgradeReason.Plans ? null : compare));
    }
}
