namespace BrineLio.Core.Items;

public sealed record Weapon(string UniqueName, WeaponFamily Family)
{
    /// <summary>
    /// Only these four families have a support role; every other family counts as damage.
    /// </summary>
    public WeaponRole Role => Family switch
    {
        WeaponFamily.Mace or WeaponFamily.Hammer => WeaponRole.Tank,
        WeaponFamily.Nature or WeaponFamily.Holy => WeaponRole.Healer,
        _ => WeaponRole.Damage,
    };
}
