using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Alletra.Core;

/// <summary>The plan tier, tolerating an unknown or missing value.</summary>
public sealed class PlanConverter : JsonConverter<Plan>
{
    /// <summary>
    /// A non-string token such as null or a number is read as no value, and an unrecognised name
    /// falls back to the default tier instead of failing the whole status.
    /// </summary>
    public override Plan Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options) =>
        PlanInfo.FromRaw(reader.TokenType == System.Text.Json.JsonTokenType.String ? reader.GetString() : null).GetValueOrDefault();

    public override void Write(System.Text.Json.Utf8JsonWriter writer, Plan value, System.Text.Json.JsonSerializerOptions options) =>
        writer.WriteStringValue(PlanInfo.Raw(value));
}

public sealed class BillingStatus
{
    /// <summary>The subscription status.</summary>
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    [JsonPropertyName("team")] public Guid Team { get; set; }
    [JsonPropertyName("personal")] public bool Personal { get; set; }

    /// <summary>What the signed-in person may use — under a team, the team's plan.</summary>
    [JsonPropertyName("plan")]
    [JsonConverter(typeof(PlanConverter))]
    public Plan Plan { get; set; }

    /// <summary>The tier the subscription is actually billed for.</summary>
    [JsonPropertyName("subscribed_plan")]
    [JsonConverter(typeof(PlanConverter))]
    public Plan SubscribedPlan { get; set; }
    [JsonPropertyName("interval")] public string? Interval { get; set; }
    [JsonPropertyName("period_end")] public DateTimeOffset? PeriodEnd { get; set; }
    [JsonPropertyName("cancel_at_period_end")] public bool CancelAtPeriodEnd { get; set; }
    [JsonPropertyName("past_due_since")] public DateTimeOffset? PastDueSince { get; set; }
    [JsonPropertyName("has_customer")] public bool HasCustomer { get; set; }
    [JsonPropertyName("seats")] public int Seats { get; set; }
    [JsonPropertyName("seats_used")] public int SeatsUsed { get; set; }
    [JsonPropertyName("credits")] public CreditsInfo Credits { get; set; } = new();
    [JsonPropertyName("can_manage")] public bool CanManage { get; set; }
    [JsonPropertyName("my_plan")]
    [JsonConverter(typeof(PlanConverter))]
    public Plan MyPlan { get; set; }

    /// <summary>Films available to the signed-in person.</summary>
    [JsonPropertyName("films")] public FilmsInfo? Films { get; set; }

    /// <summary>Cloud storage used by the team.</summary>
    [JsonPropertyName("storage")] public StorageInfo? Storage { get; set; }

    [JsonPropertyName("has_subscription")] public bool? HasSubscription { get; set; }
    [JsonPropertyName("comped_until")] public string? CompedUntil { get; set; }

    /// <summary>
    /// Compared exactly and case-sensitively with the service's status string.
    /// </summary>
    [JsonIgnore] public bool IsPastDue => Status == "past_due";

    /// <summary>When the grace period ends after a failed payment.</summary>
    [JsonIgnore] public DateTimeOffset? GraceEnds => PastDueSince?.AddDays(7);

    /// <summary>The remaining attempts of a trial-able feature, or <c>null</c> when it has no trial.</summary>
    public int? TriesLeft(Feature f)
    {
        // Features are looked up by their wire name, matching the keys of Trials; a feature absent
        // from the dictionary has no trial, which differs from a trial with nothing left.
        if (!Trials.TryGetValue(FeatureInfo.Raw(f), out var t))
        {
            return null;
        }
        // Clamped at zero, so a count where Used is above Limit reads as 0 rather than negative.
        return Math.Max(0, t.Limit - t.Used);
    }

    /// <summary>Whether there is a paid subscription, as the service says or, failing that,
    /// as the customer, tier and status suggest.</summary>
    [JsonIgnore]
    public bool IsSubscribed => HasSubscription
        ?? (HasCustomer && SubscribedPlan != default && Status is "active" or "trialing" or "past_due");

    /// <summary>Trial-able features still inside their allowance, keyed by wire name.</summary>
    [JsonPropertyName("trials")]
    public Dictionary<string, Trial> Trials { get; set; } = new();

    public sealed class Trial
    {
        [JsonPropertyName("used")] public int Used { get; set; }
        [JsonPropertyName("limit")] public int Limit { get; set; }
    }

    /// <summary>A team's credit wallet — the monthly allowance the plan includes, top-ups,
    /// the seat's monthly allowance, and what remains.</summary>
    public sealed class CreditsInfo
    {
        /// <summary>
        /// Amounts ending in _mc are thousandths of a credit; CreditActivity.Credits divides by
        /// 1000 for display.
        /// </summary>
        [JsonPropertyName("monthly_mc")] public long Monthly { get; set; }
        [JsonPropertyName("topup_mc")] public long Topup { get; set; }
        [JsonPropertyName("allowance_mc")] public long Allowance { get; set; }
        [JsonPropertyName("balance_mc")] public long Balance { get; set; }
        [JsonPropertyName("resets_at")] public DateTimeOffset? ResetsAt { get; set; }
    }

    /// <summary>Films left, bought, allowed and made.</summary>
    public sealed class FilmsInfo
    {
        [JsonPropertyName("left")] public int Left { get; set; }
        [JsonPropertyName("bought")] public int Bought { get; set; }
        /// <summary>
        /// Bought Films add to what is left of the allowance, so 2 left and 5 bought gives 7
        /// available.
        /// </summary>
        [JsonIgnore] public int Available => Left + Bought;
        [JsonPropertyName("allowance")] public int Allowance { get; set; }
        [JsonPropertyName("made")] public int Made { get; set; }
    }

    /// <summary>Cloud storage used by the team: bytes used, bytes allowed (null = unlimited),
    /// and top-up units on top of the plan.</summary>
    public sealed class StorageInfo
    {
        [JsonPropertyName("used")] public long Used { get; set; }
        [JsonPropertyName("limit")] public long? Limit { get; set; }
        [JsonPropertyName("units")] public int Units { get; set; }

        /// <summary>How much of it is used, from 0 to 1; 0 for unlimited.</summary>
        [JsonIgnore]
        public double Fraction => Limit is { } l ? (l > 0 ? Math.Min(1, (double)Used / l) : 1) : 0;

        /// <summary>Whether the limit is reached; never true for unlimited storage.</summary>
        [JsonIgnore] public bool IsFull => Limit is { } l && Used >= l;

        /// <summary>Whether it is close enough to the limit to warn.</summary>
        [JsonIgnore] public bool IsNearlyFull => Fraction >= 0.85;
    }
}
