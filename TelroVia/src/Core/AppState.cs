using System.Collections.Generic;

namespace TelroVia.Core;

/// <summary>A selectable app server for the optimization path + its reachability.</summary>
public sealed record ServerChoice(
    string Id,
    string Name,
    string Location,
    string Host,
    bool Online,
    double? PingMs,
    bool Imported);

/// <summary>Everything the UI renders, in one snapshot.</summary>
public sealed record AppState(
    Status Status,
    string Busy,
    LiveInfo Live,
    List<Toast> Toasts,
    int Matches,
    List<Pad> Pads,
    long LogSeq,
    bool Admin,
    UsageInfo Usage,
    AccountInfo Account,
    // VPN access state:
    bool SignedIn,
    string Identifier,
    string ImportedName,
    List<ServerChoice> Servers,
    string Active,
    LatestInfo Update,
    bool ActiveHasFec);

/// <summary>One speed-test result: which phase it was about and what the
/// measurement found.</summary>
public sealed record SpeedUpdate(string Phase, PingResult Result);
