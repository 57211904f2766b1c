namespace BrineLio.Protocol.Albion;

/// <summary>
/// Sent by the game when the local character creates or cancels an auction order.
/// </summary>
/// <param name="Timestamp">When the event was generated.</param>
/// <param name="IsBuy">Whether the event refers to a buy order.</param>
/// <param name="OrderId">The order being created or cancelled.</param>
/// <param name="Amount">The amount being created, or the remainder being cancelled.</param>
public sealed record AuctionTradeRequested(
    DateTimeOffset Timestamp,
    bool IsBuy,
    long OrderId,
    int Amount)
    : GameMessage(Timestamp);
