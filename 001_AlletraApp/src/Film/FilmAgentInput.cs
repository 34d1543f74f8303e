/*
 * Bundles a film brief, its settings and an async storyboard callback into one immutable record.
 */
using System.Text.Json;
using Alletra.Core.Film;

namespace Alletra.App.Film;

/// <summary>
/// Record equality compares every member, including the Storyboard delegate.
/// </summary>
internal sealed record FilmAgentInput(
    FilmBrief Brief,
    string Folder,
    double Length,
    string BriefText,
    string Voice,
    string System,
    Func<string, Task> Storyboard,
    string Test = "");
