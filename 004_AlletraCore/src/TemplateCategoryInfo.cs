/*
 * Extension methods that give each TemplateCategory a display title, a raw key and a template
 * flag.
 */
namespace Alletra.Core;

/// <summary>Display titles and keys of the browse categories.</summary>
public static class TemplateCategoryInfo
{
    /// <summary>
    /// Any member not listed, and any value outside the enum, falls to "Progress &amp; More".
    /// </summary>
    public static string Title(this TemplateCategory c) => c switch
    {
        TemplateCategory.Slides => "Slides",
        TemplateCategory.Title => "Titles",
        TemplateCategory.Intros => "Intros & Outros",
        TemplateCategory.LowerThirds => "Lower Thirds",
        TemplateCategory.Callouts => "Callouts",
        TemplateCategory.Social => "Call to Action",
        TemplateCategory.Text => "Text",
        TemplateCategory.Effects => "Effects",
        TemplateCategory.Shapes => "Shapes & Lines",
        TemplateCategory.Stickers => "Stickers",
        _ => "Progress & More"
    };
    public static string RawValue(this TemplateCategory c) => TemplateLibrary.Camel(c.ToString());
    /// <summary>
    /// Only underlying values 0 through 5 return true. The uint cast turns negative values into
    /// large numbers, so they fail.
    /// </summary>
    public static bool IsTemplate(this TemplateCategory c) => (uint)c <= 5;
}
