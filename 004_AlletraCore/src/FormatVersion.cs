namespace Alletra.Core;

using System.Text.Json.Serialization;

/// One output format of a project: an aspect, its own padding, and whether it keeps zoomed in
/// to fill the frame.
public sealed class FormatVersion
{
    public OutputAspect Aspect { get; set; }

    /// Null inherits the base style's padding.
    public double? Padding { get; set; }

    /// Whether this version keeps zoomed in to fill the frame.
    public bool Fill { get; set; } = true;

    /// The aspect's name, identifying the version.
    [JsonIgnore]
    public string Id => this.Aspect.ToString();

    /// A shallow copy the caller can change freely.
    public FormatVersion Copy() => (FormatVersion)MemberwiseClone();
}

/// The style a version applies: the project's <see cref="ProjectDocument.Style"/> with the
/// version's own settings swapped in.
public static class FormatVersions
{
    /// The style `doc` has for `version`. A null version is the base style, unchanged.
    public static StyleConfig StyleFor(this ProjectDocument doc, FormatVersion? version)
    {
        // Returns the shared base style itself, not a copy; callers must not change it.
        if (version == null)
        {
            return doc.Style;
        }
        // Copy so the version's settings never leak into the project's base style.
        var style = doc.Style.Copy();
        style.Aspect = version.Aspect;
        style.KeepZoomedIn = version.Fill;
        // Padding is only replaced when the version sets its own.
        if (version.Padding is { } padding)
        {
            style.PaddingRatio = padding;
        }
        // A split camera layout never keeps zoomed in.
        if (version.Fill && style.CameraLayout == CameraLayout.Split)
        {
            style.KeepZoomedIn = false;
        }
        return style;
    }

    /// The version for `aspect`, or null when it has none.
    public static FormatVersion? Version(this ProjectDocument doc, OutputAspect? aspect) =>
        aspect is { } a ? doc.Formats?.FirstOrDefault(f => f.Aspect == a) : null;
}
