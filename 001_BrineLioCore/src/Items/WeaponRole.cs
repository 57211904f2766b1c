/*
 * Three weapon roles, Damage being zero and the default.
 */
namespace BrineLio.Core.Items;

public enum WeaponRole
{
    Damage = 0,
    Tank = 1,
    Healer = 2
}
