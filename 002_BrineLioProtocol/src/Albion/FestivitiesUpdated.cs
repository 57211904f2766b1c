/*
 * Message carrying a timestamp and a list of festivity entries, each with a kind, category, unique
 * name and start and end times.
 */
namespace BrineLio.Protocol.Albion;

public sealed record FestivitiesUpdated(
    DateTimeOffset Timestamp,
    IReadOnlyList<Festivity> Festivities)
    : GameMessage(Timestamp)
{
	/// <summary>
	/// Lists are compared element by element, so separately built lists with equal entries still
	/// match.
	/// </summary>
	public bool Equals(FestivitiesUpdated? other) => other is not null
	&& Timestamp == other.Timestamp
	&& Festivities.SequenceEqual(other.Festivities);

	/// <summary>
	/// Only the list count is hashed, which keeps equal records hashing alike.
	/// </summary>
	public override int GetHashCode()
		=> HashCode.Combine(Timestamp, Festivities.Count);
}

public sealed record Festivity(
    int Kind,
    string Category,
    string UniqueName,
    DateTimeOffset Start,
    DateTimeOffset End);
