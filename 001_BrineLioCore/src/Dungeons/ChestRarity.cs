/*
 * Four chest rarities numbered 0 to 3 from Common; explicit values keep integer casts fixed.
 */
namespace BrineLio.Core.Dungeons;

public enum ChestRarity
{
    Common = 0,
    Uncommon = 1,
    Rare = 2,
    Legendary = 3
}
