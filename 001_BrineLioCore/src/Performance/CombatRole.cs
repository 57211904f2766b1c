/*
 * Four combat roles, with Dps at zero as the default.
 */
namespace BrineLio.Core.Performance;

public enum CombatRole
{
    Dps = 0,
    Tank = 1,
    Healer = 2,
    Pierce = 3
}
