namespace BrineLio.Protocol.Albion;

/// <summary>
/// Event pushed when the local player is joining a new area
/// </summary>
public sealed record ZoneEntered(
    DateTimeOffset Timestamp,
    string Zone) : GameMessage(Timestamp);
