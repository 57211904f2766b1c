using BrineLio.Core.Performance;

namespace BrineLio.Core.Settings;

/// <summary>
/// The role the reader has given each weapon.
///
/// Classifies its own common ones (<see cref="CombatRoles"/>) — that table is
/// what the read fell back on before it was asked; what is recorded here is the
/// reader's word, held over it for that weapon.
/// </summary>
/// <remarks>
/// Feeds the table that reads a <em>total</em> rather than a <em>rate</em> — the
/// Hint tells which its weapon is, not how well it went; see <see cref="CombatRole"/>.
/// </remarks>
public sealed record CombatRoleSettings
{
    /// <summary>Role by weapon; key is normalised by <see cref="CombatRoles.Key"/>.</summary>
    public IReadOnlyDictionary<string, CombatRole> ByWeapon { get; init; }
        = new Dictionary<string, CombatRole>(StringComparer.Ordinal);

    /// <summary>The role a weapon is held to — the reader's own word first.</summary>
    public CombatRole For(string weapon)
        => CombatRoles.For(weapon, ByWeapon);

    /// <returns>A copy holding the given role for a weapon.</returns>
    public CombatRoleSettings With(string weapon, CombatRole role)
        => this with
        {
            ByWeapon = new Dictionary<string, CombatRole>(ByWeapon, StringComparer.Ordinal)
            {
                [CombatRoles.Key(weapon)] = role,
            },
        };

    /// <summary>Equal when both hold the same role for the same weapons.</summary>
    public bool Equals(CombatRoleSettings? other)
        => other is not null
           && ByWeapon.Count == other.ByWeapon.Count
           && ByWeapon.All(entry => other.ByWeapon.TryGetValue(entry.Key, out var role) && role == entry.Value);

    /// <summary>
    /// Hashes only the entry count. Equal settings always have equal counts, so this agrees with
    /// Equals, but any two settings of the same size collide.
    /// </summary>
    public override int GetHashCode() => ByWeapon.Count;
}
