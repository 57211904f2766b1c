using BrineLio.Core.Items;

namespace BrineLio.Core.Crafting;

/// <summary>
/// How a craft order is used for specialization fame.
/// </summary>
public enum SpecUse
{
    /// <summary>
    /// The order is crafted and sold.
    /// </summary>
    Sell = 0,

    /// <summary>
    /// The order is crafted and studied.
    /// </summary>
    Study = 1
}

/// <summary>
/// Specialization leveling: the ways of using craft orders for fame, ranked, and plans for bringing a node from one level to another.
/// </summary>
public static class SpecLeveling
{
    /// <summary>
    /// The days of sales an order or an ingredient is counted over.
    /// </summary>
    public const int SellDays = 1;

    /// <summary>
    /// The ways of using one craft order for specialization fame: selling it at the better of its city and black-market sales, and studying it where its family allows. Empty when the order brings no fame, or when its ingredients' sales cannot cover a single craft.
    /// </summary>
    /// <param name="pick">
    /// The craft order, with its prices and sales.
    /// </param>
    /// <param name="recipes">
    /// The recipe catalog, for the fame per craft.
    /// </param>
    /// <param name="premium">
    /// Whether the account has a premium subscription.
    /// </param>
    /// <param name="ingredientSales">
    /// How many of an item sell over a day in a city, by item and city, null when there is no sales history.
    /// </param>
    /// <returns>
    /// The options, one of each.
    /// </returns>
    public static IReadOnlyList<SpecOption> Options(CraftPick pick, RecipeCatalog recipes, bool premium, Func<string, string, double?>? ingredientSales = null)
    {
        // A recipe missing from the catalog counts as no fame, so the order gets no options.
        var result = pick.Result;
        var recipe = recipes.Find(result.UniqueName);
        var perCraft = recipe == null ? 0 : CraftFame.PerCraft(recipe);
        if (perCraft <= 0)
        {
            return [];
        }

        // Premium multiplies the fame of every craft by one and a half.
        var premiumBonus = premium ? CraftFame.PremiumBonus : 1;
        var options = new List<SpecOption>();

        // How many crafts the daily sales of the ingredients stand behind: the scarcest ingredient sets the limit. Null when no ingredient has a known sales history.
        int? fromIngredients = null;
        foreach (var ingredient in result.Ingredients)
        {
            // A returned ingredient only partly leaves stock: with a count of 10 and a return rate
            // of 0.2, a craft consumes 8.
            var consumed = ingredient.Count * (ingredient.Returned ? 1 - result.ReturnRate : 1);
            if (consumed <= 0)
            {
                continue;
            }

            // An ingredient with no city of its own is looked up in the order's city.
            var sold = ingredientSales?.Invoke(ingredient.UniqueName, ingredient.City.Length > 0 ? ingredient.City : result.City);
            if (sold is double stock)
            {
                // For example, 50 sold a day against 8 consumed a craft stands behind 6 crafts;
                // the cap keeps the cast within int.
                var crafts = (int)Math.Min(int.MaxValue, Math.Floor(stock * SellDays / consumed));
                fromIngredients = Math.Min(fromIngredients ?? int.MaxValue, crafts);
            }
        }

        // Only a known sales history of zero crafts empties the options; null still lets them
        // through.
        if (fromIngredients == 0)
        {
            return [];
        }

        // The better of the order's two sales: the city's, or the black market's where it pays more.
        double? citySale = result.CitySale;
        (double Silver, double DailySales, CraftSaleSite Site)? better = null;
        // A city sale counts only when the order actually sells there.
        if (citySale is double sale && pick.CitySales.PerDay > 0)
        {
            better = (sale, pick.CitySales.PerDay, CraftSaleSite.City);
        }

        double? blackMarketSale = result.BlackMarketSale;
        // The black market replaces the city sale only when it pays strictly more; on a tie the
        // city stays.
        if (blackMarketSale is double blackSale && pick.BlackMarketSales.PerDay > 0 && (better is not { } bestSale || blackSale > bestSale.Silver))
        {
            better = (blackSale, pick.BlackMarketSales.PerDay, CraftSaleSite.BlackMarket);
        }

        if (better is { } chosen)
        {
            var (silver, dailySales, site) = chosen;

            // How many crafts one day's sales of the item take, at least one.
            var perDay = (int)Math.Max(1, Math.Floor(dailySales * SellDays / result.Amount));
            // The cost of a sale is the cost of the items less what they bring, negative when the
            // craft makes a profit.
            options.Add(new SpecOption(pick, SpecUse.Sell, perCraft * premiumBonus, (result.CostPerItem - silver) * result.Amount, !CraftFame.IsMeasured(result.UniqueName, result.Family, SpecUse.Sell)) { MaxCrafts = perDay, IngredientCrafts = fromIngredients, SoldAt = site });
        }

        // Studying is open only to the families that allow it.
        if (CraftFame.CanStudy(result.Family))
        {
            // Studying brings 4.025 times the fame of a craft and costs the full investment of one
            // craft, with no sales limit.
            options.Add(new SpecOption(pick, SpecUse.Study, perCraft * 4.025 * premiumBonus, result.InvestmentFor(1), !CraftFame.IsMeasured(result.UniqueName, result.Family, SpecUse.Study)) { IngredientCrafts = fromIngredients });
        }

        return options;
    }

    /// <summary>
    /// The cheapest way per fame of using one craft order, or null when there are no options.
    /// </summary>
    /// <param name="pick">
    /// The craft order.
    /// </param>
    /// <param name="recipes">
    /// The recipe catalog, for the fame per craft.
    /// </param>
    /// <param name="premium">
    /// Whether the account has a premium subscription.
    /// </param>
    /// <param name="ingredientSales">
    /// How many of an item sell over a day in a city, by item and city, null when there is no sales history.
    /// </param>
    /// <returns>
    /// The option.
    /// </returns>
    public static SpecOption? Best(CraftPick pick, RecipeCatalog recipes, bool premium, Func<string, string, double?>? ingredientSales = null) =>
        Options(pick, recipes, premium, ingredientSales).OrderBy(o => o.CostPerFame).FirstOrDefault();

    /// <summary>
    /// The best option of every order that counts toward a node, ordered by how well it sells, then by what each point of fame costs.
    /// </summary>
    /// <param name="node">
    /// The node.
    /// </param>
    /// <param name="picks">
    /// The orders the account can craft.
    /// </param>
    /// <param name="recipes">
    /// The recipe catalog.
    /// </param>
    /// <param name="premium">
    /// Whether the account has a premium subscription.
    /// </param>
    /// <param name="level">
    /// The level the orders are to count at, null for every order the node covers.
    /// </param>
    /// <param name="ingredientSales">
    /// How many of an item sell over a day in a city, by item and city, null when there is no sales history.
    /// </param>
    /// <returns>
    /// The options.
    /// </returns>
    public static IReadOnlyList<SpecOption> Rank(
        SpecFameNode node,
        IEnumerable<CraftPick> picks,
        RecipeCatalog recipes,
        bool premium,
        int? level = null,
        Func<string, string, double?>? ingredientSales = null) =>
        Order(Covered(node, picks, level).Select(p => Best(p, recipes, premium, ingredientSales)).OfType<SpecOption>());

    /// <summary>
    /// A band for how many of an order sell a day: 0 below one, 1 below ten, 2 below a hundred, 3 from a hundred on.
    /// </summary>
    /// <param name="perDay">
    /// How many of the order sell a day.
    /// </param>
    /// <returns>
    /// The band.
    /// </returns>
    public static int SalesBand(double perDay) => perDay switch
    {
        < 1 => 0,
        < 10 => 1,
        < 100 => 2,
        _ => 3,
    };

    /// <summary>
    /// Brings a node from one level to another: at each level takes the first option in order that still has room, as many times as the level's fame needs and its sales, ingredients and stock allow, and carries fame beyond a level's need into the next. Stops at the first level no option can pay for.
    /// </summary>
    /// <param name="node">
    /// The node.
    /// </param>
    /// <param name="from">
    /// The level it is at.
    /// </param>
    /// <param name="to">
    /// The level it is to reach, clamped to the ladder.
    /// </param>
    /// <param name="picks">
    /// The orders the account can craft.
    /// </param>
    /// <param name="recipes">
    /// The recipe catalog.
    /// </param>
    /// <param name="premium">
    /// Whether the account has a premium subscription.
    /// </param>
    /// <param name="craftableTier">
    /// The highest tier an order may be of to count at a level. Null for the node's own.
    /// </param>
    /// <param name="ingredientSales">
    /// How many of an item sell over a day in a city, by item and city, null when there is no sales history.
    /// </param>
    /// <param name="maxCraftsPerItem">
    /// How many crafts of each item the plan may use, when positive; null to limit them by their sales and ingredients instead.
    /// </param>
    /// <param name="stock">
    /// How many of each item the account holds: a craft takes its listed ingredients out of it, and an item whose own stock is used up is not crafted. Null for no stock limit.
    /// </param>
    /// <returns>
    /// The plan.
    /// </returns>
    public static SpecPlan Plan(
        SpecFameNode node,
        int from,
        int to,
        IReadOnlyList<CraftPick> picks,
        RecipeCatalog recipes,
        bool premium,
        Func<int, int>? craftableTier = null,
        Func<string, string, double?>? ingredientSales = null,
        int? maxCraftsPerItem = null,
        IReadOnlyDictionary<string, int>? stock = null)
    {
        var tier = craftableTier ?? node.CraftableTier;
        // To is clamped to at least from, so a reversed range plans nothing.
        from = Math.Clamp(from, 0, node.MaxLevel);
        to = Math.Clamp(to, from, node.MaxLevel);

        // The ordered options of a level, kept by the level's tiers and the highest tier it may be reached with.
        var byTiers = new Dictionary<(int Min, int Max, int Craftable), IReadOnlyList<SpecOption>>();
        IReadOnlyList<SpecOption> byLevel(int level)
        {
            var highest = tier(level);
            // Levels whose tiers come out the same share one ordered list instead of ranking the
            // orders again.
            var key = (node.Levels[level].MinTier, Math.Min(node.Levels[level].MaxTier, highest), highest);
            if (!byTiers.TryGetValue(key, out var options))
            {
                // Every option of an order is kept, not only its best, so studying can take over
                // when sales run out.
                options = byTiers[key] = Order(Covered(node, picks, level)
                    .Where(p => CraftScan.TierOf(p.Result.UniqueName) <= highest)
                    .SelectMany(p => Options(p, recipes, premium, ingredientSales)));
            }

            return options;
        }

        // How many more crafts of an option there is room for: by the per-item limit or by its sales and ingredients, and then by the stock on hand.
        var usedByItem = new Dictionary<string, int>(StringComparer.Ordinal);
        var used = new Dictionary<SpecOption, int>();
        var remaining = stock == null ? new Dictionary<string, long>() : new Dictionary<string, long>(stock.Select(s => new KeyValuePair<string, long>(s.Key, s.Value)), StringComparer.Ordinal);
        int room(SpecOption o)
        {
            // A positive per-item limit replaces the sales and ingredient limits; otherwise the
            // sales limit counts per option and the ingredient limit per item across its options.
            int crafts = maxCraftsPerItem is int held && held > 0 ? held - (usedByItem.GetValueOrDefault(o.UniqueName)) : Math.Min(o.MaxCrafts - used.GetValueOrDefault(o) ?? int.MaxValue, o.IngredientCrafts - usedByItem.GetValueOrDefault(o.UniqueName) ?? int.MaxValue);

            // Without stock, only the limits above apply.
            if (remaining.Count == 0)
            {
                return crafts;
            }

            // An item whose own stock is used up is not crafted, whatever its ingredients allow.
            if (remaining.TryGetValue(o.UniqueName, out var leftover) && leftover <= 0)
            {
                return 0;
            }

            foreach (var ingredient in o.Pick.Result.Ingredients)
            {
                if (ingredient.Count > 0 && remaining.TryGetValue(ingredient.UniqueName, out var left))
                {
                    // A negative leftover counts as none; for example, 25 left at 10 a craft
                    // allows 2 crafts.
                    crafts = (int)Math.Min(crafts, Math.Max(0, left) / ingredient.Count);
                }
            }

            return crafts;
        }

        var steps = new List<SpecStep>();
        double fame = 0;
        for (var level = from; level < to; level++)
        {
            // Fame carried from the level before lowers this level's need.
            var needed = node.FameFor(level) - fame;
            fame = 0;
            if (needed <= 0 && steps.Count > 0)
            {
                // Fame carried over from the levels before pays for this one: the last run reaches it as well.
                steps[^1] = steps[^1] with { ToLevel = level + 1 };
            }

            while (needed > 0)
            {
                // Room is counted again on every pass, since the crafts taken before use up sales
                // and stock.
                var candidate = byLevel(level).FirstOrDefault(o => room(o) > 0);
                if (candidate == null)
                {
                    // The plan stops at the first level no option can pay for, and that level is
                    // returned.
                    return new SpecPlan(steps, node.FameBetween(from, to), level);
                }

                // Crafts round up, so a level can end with more fame than it needs, which goes on
                // to the next level.
                var crafts = Math.Min((long)Math.Ceiling(needed / candidate.FamePerCraft), room(candidate));
                used[candidate] = used.GetValueOrDefault(candidate) + (int)crafts;
                usedByItem[candidate.UniqueName] = usedByItem.GetValueOrDefault(candidate.UniqueName) + (int)crafts;
                foreach (var ingredient in candidate.Pick.Result.Ingredients)
                {
                    if (remaining.ContainsKey(ingredient.UniqueName))
                    {
                        // The stock may go negative here; room treats anything at or below zero as
                        // none.
                        remaining[ingredient.UniqueName] -= crafts * ingredient.Count;
                    }
                }

                needed -= crafts * candidate.FamePerCraft;
                // Runs of one option over the following levels merge into a single step.
                if (steps.Count > 0 && steps[^1].Option == candidate)
                {
                    steps[^1] = steps[^1] with { ToLevel = level + 1, Crafts = steps[^1].Crafts + (int)crafts };
                }
                else
                {
                    steps.Add(new SpecStep(level, level + 1, candidate, (int)crafts));
                }
            }

            // Fame beyond a level's need carries into the next one.
            fame = -needed;
        }

        // Null marks that every level up to the target was paid for.
        return new SpecPlan(steps, node.FameBetween(from, to), null);
    }

    /// <summary>
    /// The orders that count toward a node: at a level when one is given, otherwise every order the node covers.
    /// </summary>
    /// <param name="node">
    /// The node.
    /// </param>
    /// <param name="picks">
    /// The orders.
    /// </param>
    /// <param name="level">
    /// The level, null for every order the node covers.
    /// </param>
    /// <returns>
    /// The orders covered.
    /// </returns>
    private static IEnumerable<CraftPick> Covered(SpecFameNode node, IEnumerable<CraftPick> picks, int? level) =>
        picks.Where(p => level is int l ? node.Counts(p.Result.UniqueName, l) : node.Covers(p.Result.UniqueName));

    /// <summary>
    /// Orders the options: the band of their daily sales first, highest first, then the cost per fame, then the item name, then selling before studying.
    /// </summary>
    /// <param name="options">
    /// The options.
    /// </param>
    /// <returns>
    /// The ordered options.
    /// </returns>
    private static IReadOnlyList<SpecOption> Order(IEnumerable<SpecOption> options)
    {
        // The name and the use keep the order stable when the bands and costs tie.
        // The list is handed out through a read-only view.
        return options.OrderByDescending(o => SalesBand(o.SalesPerDay)).ThenBy(o => o.CostPerFame).ThenBy(o => o.UniqueName, StringComparer.Ordinal).ThenBy(o => o.Use).ToList().AsReadOnly();
    }
}
