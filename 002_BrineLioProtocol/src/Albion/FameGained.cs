namespace BrineLio.Protocol.Albion;

/// <summary>
/// Character Fame gained.
/// </summary>
public sealed record FameGained(
    DateTimeOffset Timestamp,
    double Amount)
    : GameMessage(Timestamp);

/// <summary>
/// Fame credits gained.
/// </summary>
public sealed record FameCreditsGained(
    DateTimeOffset Timestamp,
    double Amount)
    : GameMessage(Timestamp);

/// <summary>
/// Silver pickup, optionally with the object ID of the collector.
/// </summary>
public sealed record SilverGained(
    DateTimeOffset Timestamp,
    double         Amount,
    long?          CollectorId = null)
    : GameMessage(Timestamp);
