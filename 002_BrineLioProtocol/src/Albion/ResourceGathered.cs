namespace BrineLio.Protocol.Albion;

/// <summary>
/// Event pushed when local player gather a resource (wood, fiber, rock, hide or ore)
/// </summary>
public sealed record ResourceGathered(
    DateTimeOffset Timestamp,
    int ItemIndex,
    int Quantity,
    long? HarvesterId = null) : GameMessage(Timestamp);
