namespace BrineLio.Core.Dungeons;

/// <summary>
/// Rarity of a dungeon chest by its loot type. Loot-type names that
/// mention no rarity count as common chests.
/// </summary>
public static class ChestRarities
{
    public static ChestRarity Of(string type)
    {
        // Checked in this order, so a name with several rarity words takes the first match.
        // Matching is case-sensitive, so lowercase names count as common.
        if (type.Contains("LEGENDARY", StringComparison.Ordinal)) return ChestRarity.Legendary;
        if (type.Contains("UNCOMMON", StringComparison.Ordinal)) return ChestRarity.Uncommon;
        if (type.Contains("RARE", StringComparison.Ordinal)) return ChestRarity.Rare;
        return ChestRarity.Common;
    }
}
