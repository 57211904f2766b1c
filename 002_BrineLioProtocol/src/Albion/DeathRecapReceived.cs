namespace BrineLio.Protocol.Albion;

/// <summary>
/// Event pushed when a player have been killed and receive the list of all attackers
/// </summary>
public sealed record DeathRecapReceived(
    DateTimeOffset Timestamp,
    IReadOnlyList<DeathRecapAttacker> Attackers) : GameMessage(Timestamp);
