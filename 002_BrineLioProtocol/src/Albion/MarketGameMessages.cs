/*
 * Defines market order records and a timestamped message that carries a list of them.
 */
namespace BrineLio.Protocol.Albion;

public sealed record MarketOrder(
    long Id,
    string? ItemId,
    int Quality,
    int Enchantment,
    long UnitPrice,
    int Amount,
    bool IsBuyOrder,
    string? LocationId,
    string? Expires)
{
    /// <summary>
    /// Divides the raw price by 10000, so a UnitPrice of 1250000 gives 125.0.
    /// </summary>
    public double Silver => UnitPrice / 10000.0;
}

public sealed record MarketOrdersReceived(DateTimeOffset Timestamp, IReadOnlyList<MarketOrder> Orders) : GameMessage(Timestamp)
{
    public bool Equals(MarketOrdersReceived? other)
    {
        // Compares the orders element by element rather than by list reference.
        return other is not null && Timestamp == other.Timestamp && Orders.SequenceEqual(other.Orders);
    }

    public override int GetHashCode()
    {
        // Hashes only the order count, which any two equal sequences share.
        return HashCode.Combine(Timestamp, Orders.Count);
    }
}
