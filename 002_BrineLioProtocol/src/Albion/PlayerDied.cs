namespace BrineLio.Protocol.Albion;

/// <summary>
/// Event pushed when a player is killed
/// </summary>
public sealed record PlayerDied(
    DateTimeOffset Timestamp,
    long VictimId,
    string VictimName,
    string? VictimGuild,
    long? KillerId,
    string? KillerName,
    string? KillerGuild) : GameMessage(Timestamp);
