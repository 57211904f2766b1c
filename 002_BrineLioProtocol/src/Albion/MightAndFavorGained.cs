namespace BrineLio.Protocol.Albion;

/// <summary>
/// Might + favor were awarded.
/// </summary>
public sealed record MightAndFavorGained(
    DateTimeOffset Timestamp,
    double         Might,
    double         Favor)
    : GameMessage(Timestamp);
