/*
 * Immutable records for loot, chest and dropped-item events, each passing its timestamp to the
 * GameMessage base; the attacker entry alone derives from nothing and is not a message.
 */
using System;

namespace BrineLio.Protocol.Albion;

/// <summary>Attacker entry inside a DeathRecap.</summary>
public sealed record DeathRecapAttacker(string Name, string? Guild, int? WeaponIndex, double ItemPower, double Damage, int Hits);

/// <summary>
/// The looter name is nullable but the id is not, so a looter can be identified without a name.
/// </summary>
public sealed record LootGrabbed(DateTimeOffset Timestamp, long LooterId, string? LooterName, double Silver) : GameMessage(Timestamp);
public sealed record ItemLooted(DateTimeOffset Timestamp, long LooterId, string? LooterName, int ItemIndex, int Quantity) : GameMessage(Timestamp);
public sealed record ChestAppeared(DateTimeOffset Timestamp, long ObjectId, string Type) : GameMessage(Timestamp);
public sealed record ChestOpened(DateTimeOffset Timestamp, long ObjectId) : GameMessage(Timestamp);
/// <summary>
/// Quality is nullable, so a missing quality stays distinct from a quality of zero.
/// </summary>
public sealed record ItemAppeared(DateTimeOffset Timestamp, long ObjectId, int ItemIndex, int Quantity, double EstimatedValue, int? Quality) : GameMessage(Timestamp);
public sealed record LootContainerAppeared(DateTimeOffset Timestamp, long ObjectId) : GameMessage(Timestamp);
