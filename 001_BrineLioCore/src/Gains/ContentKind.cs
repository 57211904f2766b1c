/*
 * Content kinds with Unknown at zero; values differ from DungeonKind, where Hellgate is 2 but here
 * 4, so a cast between them mismatches.
 */
namespace BrineLio.Core.Gains;

public enum ContentKind
{
    Unknown = 0,
    OpenWorld = 1,
    StaticDungeon = 2,
    RandomDungeon = 3,
    Hellgate = 4,
    Expedition = 5,
    Avalon = 6,
    Mists = 7
}
