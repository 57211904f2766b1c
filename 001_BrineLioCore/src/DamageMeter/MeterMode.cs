/*
 * Damage meter modes; Damage is zero and therefore the default value of the type.
 */
namespace BrineLio.Core.DamageMeter;

public enum MeterMode
{
    Damage = 0,
    Healing = 1,
    Tanking = 2,
    Pierce = 3
}
