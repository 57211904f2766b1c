namespace BrineLio.Core.DamageMeter;

/// <summary>Party lookups for the pipeline: who the local player is, who is in the party and
/// what name belongs to an object id. The optional members default to "unknown".</summary>
public interface IPartyView
{
    /// <summary>
    /// Null when the local player is not known; callers must handle that before comparing names.
    /// </summary>
    string? LocalPlayerName { get; }
    /// <summary>
    /// Takes a name, not an object id, so an id must go through NameOf first.
    /// </summary>
    bool IsPartyMember(string name);
    /// <summary>
    /// Implementers must supply these three members; only the members further down have defaults.
    /// </summary>
    int PartySize { get; }

    /// <summary>The name shown for <paramref name="objectId"/>.</summary>
    string? NameOf(long objectId);

    /// <summary>The local player's weapon; null when not known.</summary>
    string? LocalWeapon => null;

    /// <summary>How many debuffs the local player applied; 0 when not known.</summary>
    int LocalDebuffsApplied => 0;

    /// <summary>Another party member's weapon; null when not known.</summary>
    string? WeaponOf(string name) => null;

    /// <summary>The start of the local player's fight at <paramref name="time"/> and the damage dealt in it; null when none is known.</summary>
    (DateTimeOffset Start, double Damage)? LocalFightAt(DateTimeOffset time) => null;

    /// <summary>The local player's damage on a target and when it was seen; null when none is known.</summary>
    (DateTimeOffset Start, double Damage)? LocalDamageOn(long targetId) => null;
}
