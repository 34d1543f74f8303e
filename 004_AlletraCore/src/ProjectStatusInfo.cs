/*
 * Extension methods turn a ProjectStatus into a display title or a lowercase raw string.
 */
using System.Text.Json.Serialization;

namespace Alletra.Core;

public static class ProjectStatusInfo
{
    /// <summary>
    /// Any status other than Draft or Review shows as "Approved".
    /// </summary>
    public static string Title(this ProjectStatus s) => s switch
    {
        ProjectStatus.Draft => "Draft",
        ProjectStatus.Review => "In Review",
        _ => "Approved"
    };

    public static string Raw(this ProjectStatus s) => s.ToString().ToLowerInvariant();
}
