/*
 * Message pairing an owner object id with the Guid of an opened container.
 */
namespace BrineLio.Protocol.Albion;

public sealed record ItemContainerOpened(DateTimeOffset Timestamp, long OwnerObjectId, Guid ContainerId)
    : GameMessage(Timestamp);
