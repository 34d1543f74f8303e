using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Math.EC.Rfc8032;

// The offline entitlement check: the server signs what a subscription is worth, the app
// keeps the signed text verbatim, and this file verifies those bytes against the pinned
// key and reads the facts out.

namespace Alletra.Core;

/// <summary>
/// The signed payload in its wire envelope — { "payload": "&lt;json&gt;", "signature": "&lt;b64&gt;" }.
/// The payload is kept as the exact signed text so the signature still covers it.
/// </summary>
public sealed class SignedEntitlement
{
    /// <summary>The EXACT signed json text — a string, so the bytes survive verbatim.</summary>
    public string Payload { get; init; } = "";

    /// <summary>Base64 of the 64 Ed25519 signature bytes.</summary>
    public string Signature { get; init; } = "";

    /// <summary>{ "payload": ..., "signature": ... } — the envelope, in that field order.</summary>
    public string ToJson() => new JsonObject
    {
        ["payload"] = Payload,
        ["signature"] = Signature,
    }.ToJsonString();

    /// <summary>
    /// Parse the envelope back out. Both fields must be present as strings; null for
    /// anything else.
    /// </summary>
    public static SignedEntitlement? FromJson(string? json)
    {
        try
        {
            // A JSON array, number or literal parses fine but is not an object, so it is rejected
            // here.
            if (json is null || JsonNode.Parse(json) is not JsonObject o) return null;
            // GetValue throws InvalidOperationException when the field is a number or object,
            // which the catch turns into null.
            var payload = o["payload"]?.GetValue<string>();
            var signature = o["signature"]?.GetValue<string>();
            if (payload is null || signature is null) return null;
            return new SignedEntitlement { Payload = payload, Signature = signature };
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
        {
            return null; // not valid JSON / not the expected shape — treat as no entitlement
        }
    }
}

/// <summary>The facts read out of a verified payload.</summary>
public sealed class EntitlementFacts
{
    public Guid User { get; init; }
    /// <summary>The plan, decoded from the raw plan name.</summary>
    public Plan Plan { get; init; }
    /// <summary>When the entitlement ends.</summary>
    public DateTimeOffset Until { get; init; }
    /// <summary>Whether the payload carries a recording allowance.</summary>
    public bool HasRecordingSeconds { get; init; }
    /// <summary>Seconds of recording allowed — paired with HasRecordingSeconds.</summary>
    public int? RecordingSeconds { get; init; }
    /// <summary>Whether the payload carries a brand-kit allowance.</summary>
    public bool HasBrandKits { get; init; }
    /// <summary>The number of brand kits allowed — paired with HasBrandKits.</summary>
    public int? BrandKits { get; init; }
}

/// <summary>The pinned-key offline entitlement verification.</summary>
public static class Entitlements
{
    /// <summary>Public key of the Ed25519 keypair that signs entitlements (base64, 32 bytes).</summary>
    public const string PublicKeyBase64 = "7YxYbSYY0tyJfcfS6zMX52FAvzB/xYIg2/AM958EbK8=";

    /// <summary>
    /// Verify an entitlement's Ed25519 signature over the exact payload bytes.
    /// Returns the decoded facts only when they check out, otherwise null. Never throws.
    /// </summary>
    /// <param name="payload">The EXACT signed json (SignedEntitlement.Payload) — the bytes the signature covers.</param>
    /// <param name="signature">The Base64 signature (SignedEntitlement.Signature).</param>
    /// <remarks>
    /// Uses BouncyCastle's RFC 8032 Ed25519. The signature covers the UTF-8 bytes of the
    /// payload text.
    /// </remarks>
    public static EntitlementFacts? Verify(string payload, string signature, byte[]? publicKey = null)
    {
        // Only format and argument faults are caught; the two base64 decodes are the usual source
        // of FormatException.
        try
        {
            var sig = Convert.FromBase64String(signature);
            // The signature covers these exact UTF-8 bytes, so the payload must never be
            // re-serialized before verifying.
            var message = System.Text.Encoding.UTF8.GetBytes(payload);
            // publicKey: null → the pinned key above; another key can be passed in for tests.
            var pub = publicKey ?? Convert.FromBase64String(PublicKeyBase64);
            // Ed25519 needs a 64-byte signature and a 32-byte key; a wrong length is refused
            // before verifying.
            if (sig.Length != Ed25519.SignatureSize || pub.Length != Ed25519.PublicKeySize) return null;
            // Facts are read only after the signature holds, so an unsigned payload never yields a
            // grant.
            return Ed25519.Verify(sig, 0, pub, 0, message, 0, message.Length)
                ? Facts(payload) : null;
        }
        catch (Exception e) when (e is FormatException or ArgumentException)
        {
            return null; // bad base64 or bad arguments
        }
    }

    /// <summary>
    /// Read the facts out of a payload that just verified. Any missing or mistyped
    /// required field yields null.
    /// </summary>
    /// <remarks>
    /// `recording_seconds` and `brand_kits` may be absent; their presence is reported
    /// separately from their value.
    /// </remarks>
    private static EntitlementFacts? Facts(string payload)
    {
        try
        {
            if (JsonNode.Parse(payload) is not JsonObject o) return null;
            // A missing or malformed user id fails TryParse and rejects the whole payload.
            if (!Guid.TryParse(o["user"]?.GetValue<string>(), out var user)) return null;
            // The plan decode — raw name in; an unknown plan yields null.
            if (PlanInfo.FromRaw(o["plan"]?.GetValue<string>()) is not Plan plan) return null;
            // A missing, null or unparseable until rejects the payload rather than granting
            // without an expiry.
            var until = ParseDate(o["until"]?.GetValue<string>());
            if (until is null) return null;
            return new EntitlementFacts
            {
                User = user,
                Plan = plan,
                Until = until.Value,
                HasRecordingSeconds = o.ContainsKey("recording_seconds"),
                RecordingSeconds = o["recording_seconds"] is JsonValue rs
                    && rs.TryGetValue<int>(out var sec) ? sec : null,
                HasBrandKits = o.ContainsKey("brand_kits"),
                BrandKits = o["brand_kits"] is JsonValue bk
                    && bk.TryGetValue<int>(out var brandKits) ? brandKits : null,
            };
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
        {
            return null; // unreadable payload — never a grant
        }
    }

    /// <summary>Parse a timestamp with the invariant culture; a value without an offset is
    /// read as UTC. Null when it does not parse.</summary>
    public static DateTimeOffset? ParseDate(string? s)
    {
        // AssumeUniversal reads an offset-less time as UTC, so expiry does not shift with the
        // device time zone.
        if (s is null || !DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.RoundtripKind, out var date))
            return null;
        return date;
    }

    /// <summary>
    /// The kept signed entitlement if it verifies, belongs to `me` (when given) and has not
    /// expired at `now`; otherwise null.
    /// </summary>
    public static EntitlementFacts? Current(string? kept, Guid? me, DateTimeOffset now,
                                            byte[]? publicKey = null)
    {
        // Any unreadable envelope, bad signature, other user's entitlement or expiry yields null,
        // the same as having none.
        if (SignedEntitlement.FromJson(kept) is not { } se) return null;
        if (Verify(se.Payload, se.Signature, publicKey) is not { } facts) return null;
        // When me is null the owner is not checked.
        if (me is { } m && facts.User != m) return null;
        // Strictly after now: an entitlement whose until equals now has already lapsed.
        return facts.Until > now ? facts : null;
    }
}
