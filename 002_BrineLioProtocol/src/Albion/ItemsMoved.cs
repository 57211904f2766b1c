/*
 * Message listing items, each an object id and a quantity, moved from one Guid to another.
 */
namespace BrineLio.Protocol.Albion;

public sealed record ItemsMoved(
    DateTimeOffset Timestamp,
    Guid From,
    Guid To,
    IReadOnlyList<MovedItem> Items)
    : GameMessage(Timestamp);

public readonly record struct MovedItem(long ObjectId, int Quantity);
