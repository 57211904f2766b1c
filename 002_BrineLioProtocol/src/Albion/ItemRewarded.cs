namespace BrineLio.Protocol.Albion;

/// <summary>
/// Event pushed when local player receive an item in his inventory
/// </summary>
public sealed record ItemRewarded(
    DateTimeOffset Timestamp,
    int ItemIndex,
    int Quantity) : GameMessage(Timestamp);
