using System;

namespace Alletra.Core;

/// <summary>
/// The welcome permission step's vocabulary, portable so it is testable in CI without the
/// macOS app.
/// </summary>
public enum PermissionState { Granted, Denied, NotDetermined, Unsupported }

public enum ConsentDecision { Allow, DontAllow }

public enum PermissionAction { Allow, OpenSettings }

/// <summary>A saved consent decision from the old soft-step rows, read only to carry it over.</summary>
public static class PermissionStates
{
    /// <summary>
    /// Only "Deny" in any case maps to Denied; null, empty and every other value read as Granted.
    /// NotDetermined is never returned.
    /// </summary>
    public static PermissionState FromConsent(string? value) =>
        string.Equals(value, "Deny", StringComparison.OrdinalIgnoreCase)
            ? PermissionState.Denied
            : PermissionState.Granted;
}
