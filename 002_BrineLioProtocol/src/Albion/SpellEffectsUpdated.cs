/*
 * Message giving a target id with its list of active spell effects.
 */
namespace BrineLio.Protocol.Albion;

public sealed record SpellEffectsUpdated(
    DateTimeOffset Timestamp,
    long TargetId,
    IReadOnlyList<ActiveSpellEffect> Effects)
    : GameMessage(Timestamp)
{
	/// <summary>
	/// Effect lists are compared element by element, using each entry's record value equality.
	/// </summary>
	public bool Equals(SpellEffectsUpdated? other) => other is not null
	&& Timestamp == other.Timestamp && TargetId == other.TargetId
	&& Effects.SequenceEqual(other.Effects);

	/// <summary>
	/// The list adds only its count to the hash, so it agrees with Equals.
	/// </summary>
	public override int GetHashCode()
		=> HashCode.Combine(Timestamp, TargetId, Effects.Count);
}
