/*
 * Timestamped party events: joining a party with its members, one member joining or leaving, and
 * disbanding.
 */
namespace BrineLio.Protocol.Albion;

public sealed record PartyMember(Guid? Id, string? Name);

public sealed record PartyJoined(DateTimeOffset Timestamp, IReadOnlyList<PartyMember> Members) : GameMessage(Timestamp);

public sealed record PartyMemberJoined(DateTimeOffset Timestamp, PartyMember Member) : GameMessage(Timestamp);

/// <summary>
/// Carries the leaver's optional id and name directly instead of a PartyMember.
/// </summary>
public sealed record PartyMemberLeft(DateTimeOffset Timestamp, Guid? Id, string? Name) : GameMessage(Timestamp);

public sealed record PartyDisbanded(DateTimeOffset Timestamp) : GameMessage(Timestamp);
