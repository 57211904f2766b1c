namespace BrineLio.Protocol.Albion;

/// <summary>
/// The object ID of the local player is now known.
/// </summary>
public sealed record LocalPlayerIdentified(
    DateTimeOffset  Timestamp,
    long            ObjectId)
    : GameMessage(Timestamp);
