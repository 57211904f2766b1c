using System.Collections.Generic;
using BrineLio.Protocol.Albion;

namespace BrineLio.Core.Kills;

/// <summary>One resolved kill, death, or assist.</summary>
/// <param name="Time">When the event reached us (local clock).</param>
/// <param name="Kind">Role of the local player in this event.</param>
/// <param name="Victim">Whoever died.</param>
/// <param name="Killer">Whoever dealt the killing blow (an assister when <paramref name="Kind"/> is
/// <see cref="KillKind.Assist"/>).</param>
/// <param name="Zone">Resolved zone display name.</param>
/// <param name="Value">Equipment value in silver.</param>
/// <param name="Recap">Final-blow recap.</param>
/// <param name="Combat">Local combat activity that preceded the fight.</param>
public sealed record KillEvent(
    System.DateTimeOffset Time,
    KillKind Kind,
    KillParticipant Victim,
    KillParticipant Killer,
    string Zone,
    EquipmentValue? Value = null,
    IReadOnlyList<DeathRecapAttacker>? Recap = null,
    KillCombat? Combat = null);

/// <summary>Local-player damage dealt inside a combat window.</summary>
public sealed record KillCombat(double MyDamage, double Seconds);

/// <summary>Total found equipment value. <see cref="IsMinimum"/> when auction data is missing for any slot.</summary>
public sealed record EquipmentValue(double Silver, bool IsMinimum);
