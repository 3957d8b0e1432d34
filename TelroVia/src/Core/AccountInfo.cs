/*
 * Immutable records that carry a user's account details, traffic quota and ticket list; JsonIgnore
 * keeps the computed Active and FullName values out of serialized output, so they are worked out
 * again from the stored fields on each read.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelroVia.Core;

public sealed record TrafficInfo(
    long TotalBytes,
    long UsedBytes,
    long RemainingBytes,
    string? ExpiresAt,
    string Status)
{
    /// <summary>
    /// Default with zero counters and status "none", so Active is false.
    /// </summary>
    public static readonly TrafficInfo None = new(0, 0, 0, null, "none");
    [JsonIgnore] public bool Active => Status == "active";
}

public sealed record AccountInfo(
    string FirstName,
    string LastName,
    string? Identifier,
    TrafficInfo Traffic,
    string DeviceName,
    string DashboardUrl,
    string RegisterUrl,
    string ForgotUrl)
{
    public SubscriptionInfo Subscription { get; init; } = SubscriptionInfo.None;

    [JsonIgnore]
    public string FullName => $"{FirstName} {LastName}".Trim();
}

public sealed record TicketList(bool CanCreate, List<TicketInfo> Tickets);
