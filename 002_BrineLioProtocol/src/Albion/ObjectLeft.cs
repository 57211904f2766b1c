/*
 * Message carrying the id of an object that left, plus its timestamp.
 */
namespace BrineLio.Protocol.Albion;

public sealed record ObjectLeft(DateTimeOffset Timestamp, long ObjectId)
    : GameMessage(Timestamp);
