/*
 * Records one chest's rarity and content kind, stamped with time and session.
 */
using BrineLio.Core.Dungeons;
using BrineLio.Core.Gains;

namespace BrineLio.Core.History;

public sealed record ChestRecord(DateTimeOffset Time, Guid Session, ContentKind Content,
    ChestRarity Rarity) : HistoryRecord(Time, Session);
