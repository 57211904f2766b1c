/*
 * Holds the dungeon runs read out of the tracker at one moment.
 */
namespace BrineLio.Core.Dungeons;

/// <summary>
/// GetSnapshot puts any run in progress first, then finished runs newest first.
/// </summary>
public sealed record DungeonsSnapshot(IReadOnlyList<DungeonRun> Runs);
