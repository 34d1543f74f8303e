using System;
using System.IO;
using Alletra.Core;

namespace Alletra.App.AiCreate;

/// <summary>
/// Where the creations you save land, in one place any project can be pointed at: the
/// ALLETRA_TEMPLATES environment variable when it's set, otherwise My Templates under the
/// user's local application data.
/// </summary>
internal static class AiTemplates
{
    /// <summary>
    /// The store is created once on first use; the variable is read only then, and an empty value
    /// counts as unset.
    /// </summary>
    public static UserTemplateStore Store =>
        store ??= new UserTemplateStore(Environment.GetEnvironmentVariable("ALLETRA_TEMPLATES") is { Length: > 0 } folder
            ? folder
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alletra", "My Templates"));
    static UserTemplateStore? store;
}
