using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Alletra.Core;

/// <summary>UpdatePolicy is what the update endpoint publishes about which builds have to take
/// an update before they do anything else.</summary>
/// <param name="MinimumBuild">Builds below this one have to update before they can do
/// anything else.</param>
/// <param name="LatestVersion">The version a build below <see cref="MinimumBuild"/> is
/// told to reach.</param>
public sealed record UpdatePolicy(int MinimumBuild, string LatestVersion)
{
    /// <summary>The policy the server publishes, or null when the file isn't one: it's read
    /// the way the appcast is read, as a thing that may be wrong.</summary>
    public static UpdatePolicy? Parse(string json)
    {
        // A non-object root or a value of the wrong kind throws InvalidOperationException. A
        // missing key throws KeyNotFoundException. A number that is not a whole int throws
        // FormatException. All of these give null. A null json is not caught.
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            return new(
                MinimumBuild: root.GetProperty("minimumBuild").GetInt32(),
                LatestVersion: root.GetProperty("latestVersion").GetString() ?? "");
        }
        catch (Exception e) when (
            e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            // A null latestVersion gives "" above, not null; only these failures give null.
            return null;
        }
    }

    /// <summary>The version <paramref name="build"/> has to reach before it does anything
    /// else, or null when it doesn't.</summary>
    public string? RequiredFor(int build) =>
        build < MinimumBuild ? LatestVersion : null;
}
