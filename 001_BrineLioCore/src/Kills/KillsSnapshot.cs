using System.Collections.Generic;

namespace BrineLio.Core.Kills;

/// <summary>Current tallies and event log.</summary>
public sealed record KillsSnapshot(
    int Kills,
    int Deaths,
    int GroupKills,
    int GroupDeaths,
    double KilledValue,
    double LostValue,
    IReadOnlyList<string> ItemsToPrice,
    IReadOnlyList<KillEvent> Events);
