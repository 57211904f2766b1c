using System;
using System.Collections.Generic;
using System.Linq;

namespace BrineLio.Core.Items;

/// <summary>
/// Albion game mechanics shared by the item browser and its upgrade path.
/// </summary>
public static class GameRules
{
    /// <summary>Bonus added to the return-rate total when focus is used.</summary>
    public const double FocusBonus = 0.59;

    /// <summary>Base of the focus cost reduction curve.</summary>
    public const double FocusCostReductionConstant = 1.00695555005672;

    /// <summary>Nutrition required per item value point.</summary>
    public const double NutritionPerItemValue = 0.1125;

    /// <summary>Chance of landing on <paramref name="to"/> (1..5) when rerolling from <paramref name="from"/> (1..4).</summary>
    public static double RerollChance(int from, int to)
    {
        bool valid = from is >= 1 and <= 4 && to is >= 1 and <= 5;
        // Out-of-range input never indexes the table; the null is never read because the next line
        // returns 0 first.
        var weights = valid ? RerollQualityWeights[from - 1] : null!;
        if (!valid) return 0;
        // Each row sums to 2000, 4000, 1000 and 200, so from quality 1 the chance of reaching 2 is
        // 1600 / 2000 = 0.8. A zero weight means that quality can never be rolled from that start.
        return weights[to - 1] / (double)weights.Sum();
    }

    /// <summary>Cost modifier of a reroll from <paramref name="from"/> (1..4); 0 outside that range.</summary>
    public static double RerollCostModifier(int from) =>
        from is < 1 or > 4 ? 0 : RerollCostModifiers[from - 1];

    /// <summary>
    /// Live view of the bonus table keys, so adding a city here also makes it craftable.
    /// </summary>
    public static IReadOnlyCollection<string> CraftCities => CityBonuses.Keys;

    /// <summary>
    /// Ordinal, case-sensitive match against the five raw resource names.
    /// </summary>
    public static bool IsRefining(string category) => Array.IndexOf(RefiningCategories, category) >= 0;

    /// <summary>
    /// Fraction of materials NOT consumed by a craft:
    /// 1 - 1 / (1 + (focus ? 0.59 : 0) + city + category + extra)
    /// </summary>
    public static double ReturnRate(string city, string category, bool focus, double extraBonus = 0)
    {
        double totalBonus = (focus ? FocusBonus : 0) + extraBonus;
        // An unknown city or a city-name casing mismatch (ordinal compare) adds no city or
        // category bonus, leaving only focus and extra.
        if (CityBonuses.TryGetValue(city, out var cityBonus))
        {
            // Refining categories take the Refining fraction, all others the Crafting one; the
            // category special is added on top of either.
            totalBonus += (IsRefining(category) ? cityBonus.Refining : cityBonus.Crafting)
                          + cityBonus.Categories.GetValueOrDefault(category);
        }
        // Returns diminish as the bonus grows: with focus in Lymhurst crafting fiber, 0.59 + 0.18
        // + 0.40 = 1.17 gives 1 - 1 / 2.17 ≈ 0.539.
        return 1 - 1 / (1 + totalBonus);
    }

    /// <summary>City's special bonus for a category; 0 when none applies.</summary>
    public static double CitySpecialty(string city, string category)
    {
        if (!CityBonuses.TryGetValue(city, out var b)) return 0;
        return b.Categories.GetValueOrDefault(category);
    }

    /// <summary>P(outputQuality ∈ 1..5) = 689, 250, 50, 10, 1 over 1000.</summary>
    public static double CraftQualityChance(int quality) =>
        quality is < 1 or > 5 ? 0 : CraftQualityWeights[quality - 1] / (double)CraftQualityWeights.Sum();

    // data
    private static readonly int[] CraftQualityWeights = [689, 250, 50, 10, 1];

    // Reroll weights per starting quality: chance = w / row sum.
    private static readonly int[][] RerollQualityWeights =
    [
        [0, 1600, 300, 99, 1],
        [0, 1200, 2400, 397, 3],
        [0, 0, 500, 499, 1],
        [0, 0, 0, 199, 1],
    ];

    /// <summary>
    /// Indexed by starting quality minus one, parallel to the reroll weight rows.
    /// </summary>
    private static readonly double[] RerollCostModifiers = [4.4, 5.5, 6.6, 27.5];

    private static readonly string[] RefiningCategories = ["fiber", "ore", "rock", "wood", "hide"];

    /// <summary>
    /// Keys are the exact display names compared ordinally; category keys must match the strings
    /// passed to ReturnRate.
    /// </summary>
    private static readonly Dictionary<string, CityCraftBonus> CityBonuses = new(StringComparer.Ordinal)
    {
        ["Brecilien"] = new(0.18, 0.18, new Dictionary<string, double>(StringComparer.Ordinal)
            { ["cape"] = 0.15, ["bag"] = 0.15, ["potion"] = 0.15 }),
        ["Bridgewatch"] = new(0.18, 0.18, new Dictionary<string, double>(StringComparer.Ordinal)
            { ["rock"] = 0.40, ["meat_goat"] = 0.10, ["crossbow"] = 0.15, ["dagger"] = 0.15, ["cursestaff"] = 0.15, ["plate_armor"] = 0.15, ["cloth_shoes"] = 0.15 }),
        ["Fort Sterling"] = new(0.18, 0.18, new Dictionary<string, double>(StringComparer.Ordinal)
            { ["wood"] = 0.40, ["meat_chicken"] = 0.10, ["meat_sheep"] = 0.10, ["hammer"] = 0.15, ["spear"] = 0.15, ["holystaff"] = 0.15, ["plate_helmet"] = 0.15, ["cloth_armor"] = 0.15 }),
        ["Lymhurst"] = new(0.18, 0.18, new Dictionary<string, double>(StringComparer.Ordinal)
            { ["fiber"] = 0.40, ["meat_goose"] = 0.10, ["sword"] = 0.15, ["bow"] = 0.15, ["arcanestaff"] = 0.15, ["leather_helmet"] = 0.15, ["leather_shoes"] = 0.15 }),
        ["Martlock"] = new(0.18, 0.18, new Dictionary<string, double>(StringComparer.Ordinal)
            { ["hide"] = 0.40, ["meat_cow"] = 0.10, ["axe"] = 0.15, ["quarterstaff"] = 0.15, ["froststaff"] = 0.15, ["plate_shoes"] = 0.15, ["offhand"] = 0.15 }),
        ["Thetford"] = new(0.18, 0.18, new Dictionary<string, double>(StringComparer.Ordinal)
            { ["ore"] = 0.40, ["meat_pig"] = 0.10, ["mace"] = 0.15, ["naturestaff"] = 0.15, ["firestaff"] = 0.15, ["leather_armor"] = 0.15, ["cloth_helmet"] = 0.15 }),
    };
}
