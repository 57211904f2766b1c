namespace BrineLio.Core.Market;

using BrineLio.Core.Items;

/// <summary>One snapshot of a blank-purchase → enchant route: buy a blank at <see cref="City"/>
/// plus whatever it takes to reach <see cref="SaleName"/>, resell at <see cref="City"/> —
/// only the resale is taxed.</summary>
public sealed record UpgradeOffer(string UniqueName, string SaleName, string City, int Quality, double Price, DateTimeOffset PriceDate,
    IReadOnlyList<UpgradeMaterial> Materials, int SaleQuality, double SalePrice, DateTimeOffset SaleDate)
    : IBlackMarketFlip
{
    /// <summary>Silver for the upgrade materials.</summary>
    public double MaterialsCost => Materials.Sum(m => m.Total);

    /// <summary>Silver laid out now — the blank plus what it is posted for.</summary>
    public double Cost => Price + MaterialsCost;

    public IEnumerable<DateTimeOffset> Dates => [PriceDate, SaleDate, .. Materials.Select(m => m.Date)];

    /// <summary>Silver left after the taxed resale pays back the <see cref="Cost"/>.</summary>
    public double Profit(bool premium) => SalePrice * (1d - MarketAnalysis.SalesTax(premium)) - Cost;

    /// <summary><see cref="Profit"/> as a share of the <see cref="Cost"/>.</summary>
    public double ProfitShare(bool premium) => Profit(premium) / Cost;
}

/// <summary>Scans for <see cref="UpgradeOffer"/>s: every blank item at a market and the cheapest
/// materials there to enchant it.</summary>
public static class UpgradeFlip
{
    /// <summary>Highest enchantment level an offer reaches.</summary>
    public const int MaxEnchantment = 3;

    /// <summary>The enchanting materials — runes, souls, and relics for tiers 4 through 8.</summary>
    public static IReadOnlyList<string> Materials { get; } =
        Enumerable.Range(4, 5).SelectMany(tier => new[] { $"T{tier}_RUNE", $"T{tier}_SOUL", $"T{tier}_RELIC" }).ToArray();

    /// <summary>Every <see cref="UpgradeOffer"/> at <paramref name="city"/> — each blank listed there, enchanted
    /// step by step with materials bought there, for every level a buy order takes at the blank's quality.
    /// Prices from <paramref name="notBefore"/> on.</summary>
    public static IReadOnlyList<UpgradeOffer> Offers(IEnumerable<BlackMarketItemScan> items, string city,
        RecipeCatalog recipes, DateTimeOffset? notBefore = null)
    {
        Dictionary<string, IReadOnlyList<ScannedPrice>> prices = BlackMarketFlips.PricesByItem(items, notBefore);
        List<UpgradeOffer> offers = [];
        foreach ((string unique, IReadOnlyList<ScannedPrice> entries) in prices)
        {
            // The second part of the tier is read as the blank's current enchantment level; blanks
            // already at the maximum have no step left and are skipped.
            int enchantment = BlackMarketScan.TierOf(unique).Enchantment;
            if (BlackMarketScan.CategoryOf(unique) is null || enchantment >= MaxEnchantment)
                continue;
            // The part before '@' names the item at level 0, so each level's name is rebuilt from
            // it.
            string baseUnique = unique.Split('@')[0];
            foreach (ScannedPrice blank in entries.Where(p => p.Location == city))
            {
                // Materials pile up across levels, so an offer for a higher level carries every
                // step bought from the blank onward.
                List<UpgradeMaterial> bought = [];
                // For a blank at level 1 with a maximum of 3, this prices the 1→2 and 2→3 steps
                // and can yield offers for @2 and @3.
                for (int level = enchantment; level < MaxEnchantment; level++)
                {
                    // A level-0 item is listed under its bare name, with no '@0' suffix.
                    IReadOnlyList<RecipeInput>? step = recipes.Find(level == 0 ? baseUnique : $"{baseUnique}@{level}")?.Upgrade;
                    // Each step builds on the previous one, so once a step has no recipe or a
                    // material is missing, no higher level can be reached.
                    if (step is not { Count: > 0 } || !TryBuy(step, city, prices, bought))
                        break;
                    string sale = $"{baseUnique}@{level + 1}";
                    // Levels with no fitting buy order add no offer, but the loop still climbs,
                    // since a higher level may sell.
                    if (BlackMarketFlips.BestOrder(prices.GetValueOrDefault(sale), blank.Quality) is { } order)
                        offers.Add(new UpgradeOffer(unique, sale, city, blank.Quality, blank.Silver, blank.Date,
                            [.. bought], order.Quality, order.Silver, order.Date));
                }
            }
        }
        return offers;
    }

    /// <summary>Every flip the offers clear per <paramref name="filter"/>, ordered by <paramref name="sort"/> —
    /// see <see cref="BlackMarketFlips.Top{TFlip}(IEnumerable{TFlip}, BlackMarketFilter, DateTimeOffset, bool, MarketSort, Func{TFlip, SalesRate}?, int)"/>.</summary>
    public static IReadOnlyList<BlackMarketFlipPick<UpgradeOffer>> Top(IEnumerable<UpgradeOffer> offers, BlackMarketFilter filter, DateTimeOffset now,
        bool premium, MarketSort sort, Func<UpgradeOffer, SalesRate>? sales = null, int count = int.MaxValue)
        => BlackMarketFlips.Top(offers, filter, now, premium, sort, sales, count);

    /// <summary>Prices one step's materials at <paramref name="location"/> into <paramref name="bought"/>,
    /// or fails — one missing material strands the generation, so the rest go unpriced.</summary>
    static bool TryBuy(IReadOnlyList<RecipeInput> step, string location, Dictionary<string, IReadOnlyList<ScannedPrice>> prices, List<UpgradeMaterial> bought)
    {
        foreach (RecipeInput material in step)
        {
            // Only the cheapest listing in the same town counts, as the materials are bought where
            // the blank is.
            ScannedPrice? order = prices.GetValueOrDefault(material.UniqueName)?.Where(p => p.Location == location).MinBy(p => p.Silver);
            if (order is null)
                return false;
            // Materials added before a failing one stay in the list, but the caller stops at that
            // step, so they never reach an offer.
            bought.Add(new UpgradeMaterial(material.UniqueName, material.Count, order.Silver, order.Date));
        }
        return true;
    }
}
