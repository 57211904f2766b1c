using BrineLio.Core.Items;
using BrineLio.Protocol.Albion;

namespace BrineLio.Core.Kills;

/// <summary>
/// One side of a kill as it appears in Kill Feed: a name, a guild
/// (when there is one) and, when it could be seen, the gear they wore -
/// the killer's weapon is what Albion says killed them.
/// </summary>
public sealed record KillParticipant(string Name, string Guild, global::BrineLio.Protocol.Albion.Equipment? Equipment = null)
{
    /// <summary>
    /// The weapon worn, when the gear was seen.
    /// </summary>
    public Weapon? Weapon => Equipment?.Weapon is { } weapon ? WeaponCatalog.Find(weapon) : null;
}
