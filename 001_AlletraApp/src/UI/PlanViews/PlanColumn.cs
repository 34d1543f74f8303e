using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Alletra.App.Accounts;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Alletra.App.UI.PlanViews;

/// One plan's card: price, billing line, action and highlights.
/// Pro and Team pick their workspace in the card itself.
internal sealed class PlanColumn : Grid
{
    private readonly Plan plan;
    private readonly bool yearly;
    private readonly Billing billing = Billing.Shared;
    private readonly Cloud cloud = Cloud.Shared;
    private int seats = PlanInfo.Seats(Plan.Team);
    private Guid? target;
    private string newName = "";
    private readonly StackPanel body = new() { Spacing = 13 };

    public CheckoutButton? Checkout { get; private set; }
    public FrameworkElement? Action { get; private set; }

    public PlanColumn(Plan plan, bool yearly)
    {
        this.plan = plan;
        this.yearly = yearly;
        // Only a shared team the user can manage is preselected; a personal team or a role without
        // manage rights leaves this null.
        Guid? managedTeam = cloud.Team is { Personal: false } team && cloud.Roles.TryGetValue(team.Id, out var role) && TeamRoleInfo.CanManage(role) ? team.Id : null;
        // Team falls back to the first manageable shared team, or null when there is none, which
        // means a new workspace. Pro with null means the personal space; Free and Creator never
        // target a workspace.
        target = plan switch { Plan.Team => managedTeam ?? Teams.FirstOrDefault()?.Id, Plan.Pro => managedTeam, _ => null };
        // The seat count never starts below the Team minimum, even when the target's billing
        // reports fewer seats, and starts at that minimum when there is no status.
        seats = Math.Max(PlanInfo.Seats(Plan.Team), TargetStatus?.Seats ?? PlanInfo.Seats(Plan.Team));
        // Pro is the highlighted card: a stronger background, a thicker border
        // and the tag gradient as its ring.
        Padding = new(17);
        CornerRadius = new(16);
        MinHeight = 500;
        Background = Tokens.IsDark
            ? Tokens.PrimaryAt(plan == Plan.Pro ? 0.08 : 0.04)
            : Tokens.WhiteAt(plan == Plan.Pro ? 0.9 : 0.7);
        BorderThickness = new(plan == Plan.Pro ? 1.5 : 1);
        BorderBrush = plan == Plan.Pro ? PlanKit.TagGradient() : Tokens.PrimaryAt(0.08);
        VerticalAlignment = VerticalAlignment.Stretch;
        Children.Add(body);
        Build();
    }

    private string BilledLine => plan switch
    {
        Plan.Free => "No card needed",
        Plan.Creator => yearly ? $"${PlanInfo.Yearly(plan):N0} billed yearly" : "Billed monthly",
        _ => (yearly ? $"${PlanInfo.Yearly(plan):N0} billed yearly" : "Billed monthly") + $" · {PlanInfo.Seats(plan)} seats",
    };

    private void Build()
    {
        // Build runs again after every workspace pick and stepper change, so the old content is
        // cleared before it is rebuilt.
        body.Children.Clear();
        // The name takes the free width, the tag sits on the right.
        var header = new Grid();
        header.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.Children.Add(Alletra.App.Theme.UI.Text(PlanInfo.Title(plan), 17, Alletra.App.Theme.UI.Bold));
        FrameworkElement? tag = null;
        // Pro shows "MOST POPULAR" only while it is not the current plan; any current card shows
        // "CURRENT" instead.
        if (plan == Plan.Pro && !Current)
        {
            var popular = Alletra.App.Theme.UI.Text("MOST POPULAR", 9, new() { Weight = 800 }, Tokens.White);
            popular.CharacterSpacing = 60;
            tag = new Microsoft.UI.Xaml.Controls.Border { CornerRadius = new(9), Padding = new(7, 3, 7, 3), Background = Tokens.AccentBrush, Child = popular };
        }
        else if (Current)
        {
            var current = Alletra.App.Theme.UI.Text("CURRENT", 9, new() { Weight = 800 }, Tokens.SecondaryText);
            current.CharacterSpacing = 60;
            tag = current;
        }
        if (tag is not null)
        {
            Grid.SetColumn(tag, 1);
            tag.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(tag);
        }
        body.Children.Add(header);
        var tagline = Alletra.App.Theme.UI.Text(PlanInfo.Tagline(plan), 11.5, foreground: Tokens.SecondaryText);
        tagline.TextWrapping = TextWrapping.Wrap;
        tagline.MinHeight = 30;
        body.Children.Add(tagline);

        var priceStack = Alletra.App.Theme.UI.HStack(3,
            Alletra.App.Theme.UI.Text($"${(yearly ? PlanInfo.YearlyPerMonth(plan) : PlanInfo.Monthly(plan))}", 30, Alletra.App.Theme.UI.Bold, alignBaseline: true),
            Alletra.App.Theme.UI.Text(plan == Plan.Free ? "forever" : "/ month", 12, foreground: Tokens.SecondaryText));
        foreach (var child in priceStack.Children.OfType<FrameworkElement>()) child.VerticalAlignment = VerticalAlignment.Bottom;
        body.Children.Add(priceStack);
        body.Children.Add(Alletra.App.Theme.UI.Text(BilledLine, 11, foreground: Tokens.SecondaryText));

        // Action and Checkout are replaced on every rebuild, so holders of the old references see
        // stale controls.
        Action = ActionArea();
        body.Children.Add(Action);

        var facts = Alletra.App.Theme.UI.VStack(7);
        foreach (var (name, value) in PlanInfo.Facts(plan))
            facts.Children.Add(Alletra.App.Theme.UI.Row(
                Alletra.App.Theme.UI.Text(name, 11.5, foreground: Tokens.SecondaryText),
                Alletra.App.Theme.UI.Text(value, 11.5, Alletra.App.Theme.UI.Semibold), 8));
        body.Children.Add(new Microsoft.UI.Xaml.Controls.Border
        {
            BorderBrush = Tokens.PrimaryAt(0.08),
            BorderThickness = new(0, 1, 0, 0),
            Padding = new(0, 12, 0, 0),
            Child = facts,
        });

        var list = Alletra.App.Theme.UI.VStack(7);
        if (PlanInfo.IncludesLine(plan) is { } includes)
            list.Children.Add(Alletra.App.Theme.UI.Text(includes, 11.5, Alletra.App.Theme.UI.Semibold));
        foreach (var item in PlanInfo.Highlights(plan))
        {
            var label = Alletra.App.Theme.UI.Text(item, 11.5);
            label.TextWrapping = TextWrapping.Wrap;
            var line = new Grid { ColumnSpacing = 8 };
            line.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            var check = Alletra.App.Theme.UI.Icon("checkmark", 9.5, PlanKit.CyanBrush);
            check.FontWeight = Alletra.App.Theme.UI.Bold;
            check.VerticalAlignment = VerticalAlignment.Top;
            check.Margin = new(0, 3, 0, 0);
            line.Children.Add(check);
            Grid.SetColumn(label, 1);
            line.Children.Add(label);
            list.Children.Add(line);
        }
        body.Children.Add(list);
    }

    private FrameworkElement ActionArea()
    {
        if (plan == Plan.Free)
        {
            var label = Alletra.App.Theme.UI.Text(
                billing.Plan == Plan.Free ? "Your current plan" : "Included with every plan",
                13, Alletra.App.Theme.UI.Semibold, Tokens.SecondaryText);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.VerticalAlignment = VerticalAlignment.Center;
            // A plain inactive card, so “included with every plan” reads as a state and not a button.
            var free = new Microsoft.UI.Xaml.Controls.Border
            {
                Height = 38,
                CornerRadius = new(10),
                BorderThickness = new(1),
                BorderBrush = Tokens.PrimaryAt(0.12),
                Background = Tokens.PrimaryAt(0.03),
                Child = label,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new(0, 0, 0, 8),
            };
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(free, label.Text);
            return new Grid { MinHeight = 46, VerticalAlignment = VerticalAlignment.Top, Children = { free } };
        }

        var group = Alletra.App.Theme.UI.VStack(8);
        group.Margin = new(0, 0, 0, 8);
        var layout = new Grid { VerticalAlignment = VerticalAlignment.Top };
        // The star row above the controls takes the extra height, so the controls and button sit
        // at the bottom of the area.
        layout.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        layout.RowDefinitions.Add(new() { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new() { Height = GridLength.Auto });
        Grid.SetRow(group, 1);
        layout.Children.Add(group);

        // The workspace picker needs a signed-in account because it lists the user's teams; Creator
        // never targets a workspace.
        if (plan != Plan.Creator && cloud.IsSignedIn) group.Children.Add(WorkspacePicker());
        if (plan == Plan.Team && target is null && cloud.IsSignedIn)
        {
            var (field, box) = SettingsChrome.TextField("New workspace name", newName, 12);
            box.TextChanged += (_, _) => newName = box.Text;
            group.Children.Add(field);
        }

        // Seats can be set only when buying Team for a new workspace or for one not already on
        // Team. For example, with a minimum of 5 and 8 chosen, the label adds 3 times the
        // per-seat price.
        if (plan == Plan.Team && (target is null || TargetPlan != Plan.Team))
            group.Children.Add(PlanKit.Stepper(() => seats, v => seats = v, PlanInfo.Seats(plan), 200, n =>
                $"{n} seats" + (n > PlanInfo.Seats(plan) ? $" (+${(n - PlanInfo.Seats(plan)) * (yearly ? PlanInfo.SeatYearly(plan) : PlanInfo.SeatMonthly(plan))})" : ""), Build));

        FrameworkElement action;
        // Manage billing appears only when the card is current and that target has a billing
        // status; otherwise the card offers checkout.
        if (Current && TargetStatus is { } status)
        {
            var manage = (FrameworkElement)Alletra.App.Theme.UI.SecondaryButton("Manage billing", () => Manage(status));
            manage.HorizontalAlignment = HorizontalAlignment.Stretch;
            action = manage;
        }
        else
        {
            Checkout = new(ActionTitle, Go);
            action = Checkout;
        }
        Grid.SetRow(action, 2);
        layout.Children.Add(action);
        // With no picker, name field or stepper the group is hidden, so its margin adds no empty
        // space.
        if (group.Children.Count == 0) group.Visibility = Visibility.Collapsed;
        return layout;
    }

    /// Shared workspaces whose billing the user may manage.
    private IEnumerable<Team> Teams => cloud.Teams.Where(t => !t.Personal && cloud.Roles.TryGetValue(t.Id, out var role) && TeamRoleInfo.CanManage(role));

    /// <summary>
    /// With a chosen workspace, its status counts only when the loaded workspace billing belongs to
    /// that same team; otherwise it is null. With no workspace, Pro and Creator fall back to personal
    /// billing, while Team gets null because a new workspace has no billing yet.
    /// </summary>
    private BillingStatus? TargetStatus => target is { } team
        ? billing.Workspace is { } status && status.Team == team ? status : null
        : plan != Plan.Team ? billing.Personal : null;

    /// <summary>
    /// Free compares against the account's overall plan; paid cards compare against the target's
    /// plan, treating no known status as Free.
    /// </summary>
    private Plan TargetPlan => plan == Plan.Free ? billing.Plan : TargetStatus?.Plan ?? Plan.Free;

    /// <summary>
    /// A card is current only when its plan matches the plan of the workspace it points at, so Pro
    /// can be current for one workspace and not another.
    /// </summary>
    private bool Current => plan == Plan.Free ? billing.Plan == Plan.Free : TargetPlan == plan;

    /// <summary>
    /// Personal billing is managed with a null team; any failure is swallowed so the card stays
    /// usable.
    /// </summary>
    private async Task Manage(BillingStatus status)
    {
        try { await billing.ManageAsync(status.Personal ? null : status.Team); }
        catch (Exception) { }
    }

    private FrameworkElement WorkspacePicker()
    {
        var options = new List<(string Label, Action Select)>();
        if (plan == Plan.Pro) options.Add(("Just me (my own space)", () => { target = null; Build(); }));
        // The id is copied into a local so each option's lambda keeps its own team.
        foreach (var team in Teams) { var teamID = team.Id; options.Add((team.Name, () => { target = teamID; Build(); })); }
        if (plan == Plan.Team) options.Add(("New workspace…", () => { target = null; Build(); }));
        // An id that no longer matches a manageable team shows the default label for the plan.
        return PlanKit.Dropdown(() => target is { } id && Teams.FirstOrDefault(t => t.Id == id) is { } team ? team.Name : plan == Plan.Pro ? "Just me (my own space)" : "New workspace…", options);
    }

    private string ActionTitle
    {
        get
        {
            if (!cloud.IsSignedIn) return $"Get {PlanInfo.Title(plan)}";
            var current = TargetPlan;
            // Plans are compared by their enum order, so a higher plan reads as an upgrade and a
            // lower one as a switch.
            return current == Plan.Free ? $"Get {PlanInfo.Title(plan)}" : plan > current ? $"Upgrade to {PlanInfo.Title(plan)}" : $"Switch to {PlanInfo.Title(plan)}";
        }
    }

    private async Task<Billing.CheckoutResult> Go()
    {
        if (!cloud.IsSignedIn)
        {
            // The pending upgrade is cleared before sign-in opens; the throw then cancels this
            // checkout with a message telling the user to choose again.
            billing.Upgrade = null;
            SignInWindow.Show($"Sign in to get {PlanInfo.Title(plan)}. It takes a few seconds, and your projects stay on your PC.", SignInView.Start.SignIn);
            throw new BillingFailure($"Sign in first, then choose {PlanInfo.Title(plan)} again.", null);
        }
        // A local copy lets the new team id be used for this checkout even if the field changes
        // later.
        var target = this.target;
        // Team without a chosen workspace gets a new one first, then is charged per seat.
        if (plan == Plan.Team && target is null)
        {
            var name = newName.Trim();
            // A blank name falls back to the first word of the profile name, or "My" when there is
            // no profile, giving for example "Ana's Team".
            var creator = cloud.Profile?.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "My";
            var created = await cloud.CreateTeamAsync(name.Length == 0 ? $"{creator}'s Team" : name);
            // The field is updated too, so a retry after a failed checkout reuses the created
            // workspace instead of creating another.
            target = this.target = created.Id;
        }
        return await billing.CheckoutAsync(plan, yearly, target, plan == Plan.Team ? seats : null);
    }
}
