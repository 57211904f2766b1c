/*
 * Six dungeon kinds; Static is zero, so an unset value reads as Static.
 */
namespace BrineLio.Core.Dungeons;

public enum DungeonKind
{
    Static = 0,
    Random = 1,
    Hellgate = 2,
    Expedition = 3,
    Avalon = 4,
    Mists = 5
}
