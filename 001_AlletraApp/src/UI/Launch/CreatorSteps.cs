/*
 * Gives each creator step its fixed display text: a short title, a heading and a subtitle, as
 * extension methods on the step.
 */
namespace Alletra.App.UI.Launch;

internal static class CreatorSteps
{
    /// <summary>
    /// The discard arm catches every unlisted value, including out-of-range casts, so these never
    /// throw and return "Style".
    /// </summary>
    public static string Title(this CreatorStep s) => s switch
    {
        CreatorStep.Brand => "Brand",
        CreatorStep.Story => "Story",
        CreatorStep.Product => "Product",
        _ => "Style",
    };

    /// <summary>
    /// A new step needs an arm in all three methods, or it silently shows the fallback text.
    /// </summary>
    public static string Heading(this CreatorStep s) => s switch
    {
        CreatorStep.Brand => "Start with your company",
        CreatorStep.Story => "What are you launching?",
        CreatorStep.Product => "Show the real product",
        _ => "Make it yours",
    };

    public static string Subtitle(this CreatorStep s) => s switch
    {
        CreatorStep.Brand => "Alletra reads your site for your logo, colours and voice. Everything stays editable.",
        CreatorStep.Story => "Your facts, in your words. Alletra turns them into the on-screen lines, and you see the script before anything is made.",
        CreatorStep.Product => "Screens are shown exactly as they are. Alletra finds the cards, lists and buttons and animates each one — it never invents UI.",
        _ => "Pick a look, a length and a soundtrack. Cuts land on the beat.",
    };
}
