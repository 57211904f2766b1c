/*
 * Defines history entries, each stamped with a time and a session id that HistoryPeriods uses for
 * window filtering and per-session durations; subtypes carry the kind-specific payload.
 */
using BrineLio.Core.Dungeons;
using BrineLio.Core.Kills;
using BrineLio.Core.Performance;
namespace BrineLio.Core.History;
public abstract record HistoryRecord(DateTimeOffset Time, Guid Session);
public sealed record HarvestRecord(DateTimeOffset Time, Guid Session, string Resource, int Quantity, string? Zone) : HistoryRecord(Time, Session);
public sealed record LootRecord(DateTimeOffset Time, Guid Session, string Player, string Item, int Quantity, double EstimatedUnitValue, int? Quality) : HistoryRecord(Time, Session);
public sealed record KillRecord(DateTimeOffset Time, Guid Session, KillEvent Event) : HistoryRecord(Time, Session)
{
    /// <summary>
    /// Compares only session, time, event kind and victim name, so records differing in other event
    /// fields still count as the same death.
    /// </summary>
    public bool SameDeath(KillRecord other) => other.Session == Session && other.Time == Time && other.Event.Kind == Event.Kind && other.Event.Victim.Name == Event.Victim.Name;
}
public sealed record FightRecord(DateTimeOffset Time, Guid Session, FightSample Fight) : HistoryRecord(Time, Session);
public sealed record DungeonRecord(DateTimeOffset Time, Guid Session, DungeonRun Run) : HistoryRecord(Time, Session);
