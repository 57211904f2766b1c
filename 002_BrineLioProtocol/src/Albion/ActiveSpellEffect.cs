/*
 * Record for one active effect: spell index, start value and an optional caster id.
 */
namespace BrineLio.Protocol.Albion;

public sealed record ActiveSpellEffect(int SpellIndex, long Start, long? CasterId);
