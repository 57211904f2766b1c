namespace BrineLio.Protocol.Albion;

/// <summary>
/// The local player joined a map.
/// </summary>
public sealed record LocalPlayerJoined(
    DateTimeOffset     Timestamp,
    long?              ObjectId,
    string             Name,
    Guid?              PlayerId = null)
    : GameMessage(Timestamp);
