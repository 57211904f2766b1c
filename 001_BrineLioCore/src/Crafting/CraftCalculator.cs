using BrineLio.Core.Items;
using BrineLio.Core.Market;

namespace BrineLio.Core.Crafting;

/// <summary>Works out what crafting an item costs and yields, from its recipe and the market quotes.</summary>
public static class CraftCalculator
{
    /// <summary>
    ///     Sorts an item into a crafting family; <c>null</c> for tools and anything that fits no family.
    /// </summary>
    public static CraftFamily? FamilyOf(string uniqueName, string category)
    {
        // Tools are left out before the equipment check, so a tool never counts as equipment.
        if (category == "tools") return null;
        // Tier 3 names are looked up under their tier 4 name, so tier 3 equipment sorts into the
        // equipment family too.
        if (BlackMarketScan.CategoryOf(uniqueName.StartsWith("T3_", StringComparison.Ordinal)
                ? "T4_" + uniqueName.Substring(3)
                : uniqueName) is not null) return CraftFamily.Equipment;
        if (GameRules.IsRefining(category)) return CraftFamily.Refining;
        return category switch
        {
            "food" => CraftFamily.Cooking,
            "potion" => CraftFamily.Alchemy,
            _ => null
        };
    }

    /// <summary>
    ///     What a craft of one item yields, on a book of recipes and the last scan of its prices. Null when the recipe
    ///     is unknown, a material has no price or the item has no price to sell at.
    /// </summary>
    public static CraftResult? Calculate(string uniqueName, RecipeCatalog recipes,
        IReadOnlyDictionary<string, IReadOnlyList<MarketQuote>> quotes, CraftSettings settings)
    {
        // A recipe with no resources is treated like an unknown one.
        if (recipes.Find(uniqueName) is not { Resources.Count: > 0 } recipe
            || FamilyOf(uniqueName, recipe.Category) is not { } family) return null;

        var materials = new List<CraftIngredient>();
        // With transport on, materials may be bought in any city but the Black Market; otherwise only in the
        // crafting city.
        foreach (var ingredient in recipe.Resources)
        {
            // Material offers older than the settings allow are skipped on either route.
            var route = settings.Transport
                ? BestPrice(quotes, ingredient.UniqueName, settings, q => q.City != BlackMarketScan.BlackMarket)
                : BestPrice(quotes, ingredient.UniqueName, settings, q => q.City == settings.City);
            // A refunded material must have a fresh price on its route; only a non-refunded one
            // may fall back to its last known price, flagged as such with no city.
            if (route is { } bought)
                materials.Add(new CraftIngredient(ingredient.UniqueName, ingredient.Count, ingredient.Returned,
                    bought.Offer.Silver, bought.Offer.Date, bought.City, false));
            else if (!ingredient.Returned && LastKnownPrice(quotes, ingredient.UniqueName) is { } known)
                materials.Add(new CraftIngredient(ingredient.UniqueName, ingredient.Count, ingredient.Returned,
                    known.Silver, known.Date, "", true));
            else return null;
        }

        var salesTax = MarketAnalysis.SalesTax(settings.Premium);
        // Listing sells at the cheapest sell offer and pays the sales tax and a 2.5% setup fee; otherwise the best
        // buy order is taken and only the sales tax is paid.
        MarketOffer? listed = settings.SellMode == MarketSellMode.Listing
            ? Fresh(quotes, uniqueName, settings,
                    q => q.City == settings.City && q.Quality == 1 ? q.Sell : null)
                .MinBy(o => o.Silver)
            : Fresh(quotes, uniqueName, settings,
                    q => q.City == settings.City && q.Quality == 1 ? q.Buy : null)
                .MaxBy(o => o.Silver);
        (double Net, DateTimeOffset Date)? sellHere = listed is null
            ? null
            : (listed.Silver * (1 - salesTax - (settings.SellMode == MarketSellMode.Listing ? MarketAnalysis.ListingFee : 0)),
                listed.Date);
        // Selling to an order in the Black Market runs no listing and pays the sales tax alone.
        MarketOffer? order = family != CraftFamily.Equipment ? null
            : Fresh(quotes, uniqueName, settings,
                    q => q.City == BlackMarketScan.BlackMarket && q.Quality == 1 ? q.Buy : null)
                .MaxBy(o => o.Silver);
        (double Net, DateTimeOffset Date)? sellBlackMarket = order is null
            ? null
            : (order.Silver * (1 - salesTax), order.Date);
        if (sellHere is null && sellBlackMarket is null) return null;

        // The return rate in the crafting city.
        var rate = settings.ReturnRate(settings.City, recipe.Category, settings.UseFocus);

        // The item value may be null; it is only needed when a station fee applies.
        var itemValue = recipes.ItemValue(uniqueName);
        // Without an item value the station fee cannot be priced, so a nonzero fee makes the craft
        // unpriced; with fee zero the value is not needed.
        if (itemValue is null && settings.StationFee > 0) return null;
        // The station fee is a percentage of nine eightieths of the item value per produced unit,
        // e.g. value 800, amount 1, fee 10 gives 800 * 9/80 * 10/100 = 9 silver.
        var itemFee = (itemValue ?? 0) * recipe.Amount * (9d / 80) * settings.StationFee / 100d;

        // Cities are ranked by return rate, and the crafting city wins a tie, so it is picked only
        // when no city does better.
        var makeCity = GameRules.CraftCities
            .OrderByDescending(city => settings.ReturnRate(city, recipe.Category, settings.UseFocus))
            .ThenBy(city => city == settings.City ? 0 : 1).First();
        // The rate never drops below the crafting city's own rate; when no other city beats it,
        // making stays in the crafting city.
        var bestRate = Math.Max(settings.ReturnRate(makeCity, recipe.Category, settings.UseFocus), rate);
        if (bestRate == rate) makeCity = settings.City;

        // A side with no price counts as double.MinValue, so the max takes the other; the return
        // above ensures at least one side has a price.
        var bestSale = Math.Max(sellHere?.Net ?? double.MinValue, sellBlackMarket?.Net ?? double.MinValue);
        var result = new CraftResult(uniqueName, family, settings.City, recipe.Amount, materials, rate,
            MaterialCost(materials, rate), itemFee,
            sellHere?.Net, sellHere?.Date, sellBlackMarket?.Net, sellBlackMarket?.Date, recipe.Focus,
            makeCity,
            bestRate, bestSale - (MaterialCost(materials, bestRate) + itemFee) / recipe.Amount)
            { Category = recipe.Category, DailyBonus = DailyCraftBonuses.For(settings.DailyBonuses, recipe.Category) };

        // What focus saves on materials per craft against the return rate without focus, capped at the craft's
        // profit.
        if (!settings.UseFocus || recipe.Focus is not > 0) return result;
        // The baseline is the cost in the crafting city at the rate without focus, so the gain is
        // only what focus adds.
        var standard = MaterialCost(materials, settings.ReturnRate(settings.City, recipe.Category, false));
        // The focus gain is never negative and never more than the craft's whole profit, the
        // profit per item times the items made.
        var gain = Math.Max(0, Math.Min(standard - result.MaterialCost, result.ProfitPerItem * recipe.Amount));
        // Focus cost comes from the recipe's focus and the efficiency of the given spec level.
        var cost = FocusSpecs.FocusCost(recipe.Focus.Value,
            FocusSpecs.Default.SpecEfficiency(uniqueName, settings.SpecLevel));
        // Silver per focus divides the per-craft gain by the focus cost.
        return result with { FocusGainPerCraft = gain, FocusCost = cost, SilverPerFocus = gain / cost };
    }

    /// <summary>What it costs to lay hands on the materials, with every refunded one cut by the crafting rate.</summary>
    public static double MaterialCost(IEnumerable<CraftIngredient> ingredients, double returnRate) =>
        ingredients.Sum(i => i.Returned ? i.Total * (1 - returnRate) : i.Total);

    /// <summary>The cheapest sell offer among the quotes the filter allows, with the city it is in.</summary>
    static (MarketOffer Offer, string City)? BestPrice(
        IReadOnlyDictionary<string, IReadOnlyList<MarketQuote>> quotes, string uniqueName, CraftSettings settings,
        Func<MarketQuote, bool> where) =>
        quotes.GetValueOrDefault(uniqueName, []).Where(q => where(q) && q.Sell is { } offer &&
                                                            offer.Date >= settings.NotBefore)
            .Select(q => ((MarketOffer Offer, string City)?)(q.Sell!, q.City))
            .MinBy(pair => pair!.Value.Offer.Silver);

    /// <summary>The most recent sell offer the market kept for the item: any city, the Black Market excluded.</summary>
    static MarketOffer? LastKnownPrice(
        IReadOnlyDictionary<string, IReadOnlyList<MarketQuote>> quotes, string uniqueName) =>
        quotes.GetValueOrDefault(uniqueName, []).Where(q => q.City != BlackMarketScan.BlackMarket && q.Quality == 1)
            .Select(q => q.Sell).OfType<MarketOffer>().MaxBy(o => o.Date);

    /// <summary>The offers the pick takes from the item's quotes, no older than the settings allow.</summary>
    static IEnumerable<MarketOffer> Fresh(
        IReadOnlyDictionary<string, IReadOnlyList<MarketQuote>> quotes, string uniqueName, CraftSettings settings,
        Func<MarketQuote, MarketOffer?> pick) =>
        quotes.GetValueOrDefault(uniqueName, []).Select(pick).OfType<MarketOffer>()
            .Where(o => o.Date >= settings.NotBefore);
}
