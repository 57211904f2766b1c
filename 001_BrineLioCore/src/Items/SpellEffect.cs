/*
 * Spell effect kinds; None is zero, so the default means no effect.
 */
namespace BrineLio.Core.Items;

public enum SpellEffect
{
    None = 0,
    Debuff = 1,
    CrowdControl = 2
}
