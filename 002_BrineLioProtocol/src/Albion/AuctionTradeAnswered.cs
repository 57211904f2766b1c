namespace BrineLio.Protocol.Albion;

/// <summary>
/// Sent by the game when the server answers a market order. For a buy order,
/// <see cref="Succeeded"/> means the order has been created; for a sell order it means
/// the offered items have been deposited.
/// </summary>
/// <param name="Timestamp">When the event was generated.</param>
/// <param name="IsBuy">Whether this is about a buy order.</param>
/// <param name="Succeeded">Whether the server accepted the action.</param>
public sealed record AuctionTradeAnswered(
    DateTimeOffset Timestamp,
    bool IsBuy,
    bool Succeeded)
    : GameMessage(Timestamp);
