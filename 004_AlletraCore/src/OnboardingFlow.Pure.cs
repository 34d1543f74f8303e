using System;
using System.Collections.Generic;
using System.Linq;

namespace Alletra.Core;

/// <summary>
/// The first-run flow's steps, in order. The decisions about them are portable so CI tests them
/// without the macOS app.
/// </summary>
public enum OnboardingStep { Welcome, Intent, Brand, Tour, Permissions, Try }

/// <summary>The first-run flow's decisions, portable so CI tests them without macOS UI.</summary>
public static class OnboardingFlow
{
    /// <summary>
    /// Null past either end; Welcome moved by -1 or Try moved by +1 gives null.
    /// </summary>
    public static OnboardingStep? Move(OnboardingStep step, int delta)
    {
        var target = (int)step + delta;
        // Relies on the enum values running 0 to Count-1 in step order.
        return target is < 0 || target >= Steps.Count ? null : (OnboardingStep)target;
    }

    /// <summary>
    /// A step is reachable once the setup it depends on exists: every step after Intent needs an
    /// intent, and every step after Permissions needs the permissions.
    /// </summary>
    public static bool Reachable(OnboardingStep step, MakeIntent? intent, bool permissionsOk) =>
        (int)step <= 1 || intent is not null
        && ((int)step <= (int)OnboardingStep.Permissions || permissionsOk);

    /// <summary>
    /// Progressing past a step requires its decision: an intent on the intent step, the
    /// permissions on the permission step.
    /// </summary>
    public static bool CanContinue(OnboardingStep step,
        MakeIntent? intent, bool permissionsOk) =>
        step switch
        {
            OnboardingStep.Intent => intent is not null,
            OnboardingStep.Permissions => permissionsOk,
            _ => true,
        };

    /// <summary>True when the text looks like a site: at least four characters and a dot.</summary>
    public static bool ValidSite(string? site)
    {
        // Only the length and a dot are checked: "a.bc" passes, "localhost" fails.
        var value = (site ?? "").Trim();
        return value.Length >= 4 && value.Contains('.');
    }

    /// <summary>The primary button's label for a step.</summary>
    public static string PrimaryTitle(
        OnboardingStep step, MakeIntent? intent, bool buildStarted,
        string? site, bool canContinue) =>
        step switch
        {
            OnboardingStep.Welcome => "Get Started",
            OnboardingStep.Intent => "Continue",
            // A valid site that has not been built yet offers the build.
            OnboardingStep.Brand => !buildStarted && ValidSite(site) ? "Build My Brand" : "Continue",
            OnboardingStep.Tour => "Continue",
            // Until the step can continue, the button asks for screen recording.
            OnboardingStep.Permissions => !canContinue
                ? "Allow Screen Recording"
                : "Continue",
            _ => MakeIntents.Action(intent.GetValueOrDefault()),
        };

    /// <summary>Skip shows on the intent and tour steps, and on the brand step until a build has
    /// started.</summary>
    public static bool ShowsSkip(OnboardingStep step, bool buildStarted) =>
        step is OnboardingStep.Intent or OnboardingStep.Tour
        || (step == OnboardingStep.Brand && !buildStarted);

    /// <summary>The back arrow lives on every step except welcome.</summary>
    public static bool ShowsBack(OnboardingStep step) => step != OnboardingStep.Welcome;

    /// <summary>
    /// Stay is never returned on the permission step; that step returns AskPermission instead.
    /// </summary>
    public enum Advance
    {
        /// <summary>Go to the next step.</summary>
        Next,

        /// <summary>Begin on try: finish into the chosen way.</summary>
        Begin,

        /// <summary>The step has an unmet requirement and stays where it is.</summary>
        Stay,

        /// <summary>The site step's primary action: build the brand from the site, then advance.</summary>
        BuildThenNext,

        /// <summary>Ask for the permission the step still needs.</summary>
        AskPermission,
    }

    /// <summary>
    /// What the primary button does on a step: try begins, the intent step waits for an intent,
    /// a valid site not yet built starts the build, and the permission step asks for what is
    /// missing.
    /// </summary>
    public static Advance PrimaryAction(
        OnboardingStep step, MakeIntent? intent, bool buildStarted,
        string? site, bool permissionsOk) =>
        step switch
        {
            OnboardingStep.Try => Advance.Begin,
            OnboardingStep.Intent => intent is null ? Advance.Stay : Advance.Next,
            OnboardingStep.Brand => !buildStarted && ValidSite(site)
                ? Advance.BuildThenNext
                : Advance.Next,
            OnboardingStep.Permissions => permissionsOk ? Advance.Next : Advance.AskPermission,
            _ => Advance.Next,
        };

    /// <summary>The right arrow moves on once the step can continue, except on welcome.</summary>
    public static bool RightArrowMoves(OnboardingStep step, bool canContinue) =>
        canContinue && step != OnboardingStep.Welcome;

    /// <summary>
    /// Enum.GetValues returns the steps in value order, which Move relies on to step through them.
    /// </summary>
    public static readonly IReadOnlyList<OnboardingStep> Steps = Enum.GetValues<OnboardingStep>();
}
