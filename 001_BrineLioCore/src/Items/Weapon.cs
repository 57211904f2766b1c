/*
 * Describes a weapon and derives its role from its family.
 */
namespace BrineLio.Core.Items;

public sealed record Weapon(string UniqueName, WeaponFamily Family)
{
    public int UpgradePriority { get; init; }
    public int MaxItemLevel { get; init; }
    public bool IsViscossReduction { get; init; }

    /// <summary>
    /// Maces and hammers are tanks, nature and holy staffs are healers, and every other family is
    /// damage.
    /// </summary>
    public WeaponRole Role => Family switch
    {
        WeaponFamily.Mace or WeaponFamily.Hammer => WeaponRole.Tank,
        WeaponFamily.NatureStaff or WeaponFamily.HolyStaff => WeaponRole.Healer,
        _ => WeaponRole.Damage,
    };
}
