using BrineLio.Core.Items;

namespace BrineLio.Core.Market;

/// <summary>Finds the rerolling offers in a scan. For every rung from the
/// top down, the finder decides whether selling an item of that quality to
/// the best order there beats rolling it on; an order in the city is an
/// offer when rolling from its rung is worth more than selling there.</summary>
public static class RerollFlip
{
    const int Masterpiece = 5;

    /// <summary>The offers in one scan: for each item with a category and a
    /// known base value, each order in <paramref name="city"/> below
    /// masterpiece quality whose rung is better rolled than sold.
    ///
    /// <paramref name="notBefore" /> keeps the prices seen by that date.</summary>
    public static IReadOnlyList<RerollOffer> Offers(
        IEnumerable<BlackMarketItemScan> items, string city, bool premium,
        RecipeCatalog recipes, DateTimeOffset? notBefore = null)
    {
        double keep = 1 - MarketAnalysis.SalesTax(premium);
        var offers = new List<RerollOffer>();
        foreach (var (name, prices) in BlackMarketFlips.PricesByItem(items, notBefore))
        {
            if (BlackMarketScan.CategoryOf(name) is null)
                continue;
            if (recipes.ItemValue(name) is not { } value)
                continue; // no base value to price the rolls against
            // Index zero is left unused so rungs index directly.
            var orders = new ScannedPrice?[Masterpiece + 1];
            for (int q = 1; q <= Masterpiece; q++)
                orders[q] = BlackMarketFlips.BestOrder(prices, q);
            Step[] plan = Plan(orders, keep, value);
            foreach (var paying in prices.Where(p => p.Location == city && p.Quality < Masterpiece))
            {
                Step step = plan[paying.Quality];
                // A rung left at negative infinity has neither a price nor a priceable roll.
                if (step.Sells || double.IsNegativeInfinity(step.Value))
                    continue; // selling here beats rolling, or the rung has no price
                // target: the lowest rung above the order at which the plan sells.
                int target = Enumerable.Range(paying.Quality + 1, Masterpiece - paying.Quality)
                    .First(q => plan[q].Sells);
                // the dates of every order the plan sells to from this rung on.
                List<DateTimeOffset> orderDates = Enumerable.Range(paying.Quality, Masterpiece - paying.Quality + 1)
                    .Where(q => plan[q].Sells && orders[q] is not null)
                    .Select(q => orders[q]!.Date)
                    .Distinct()
                    .ToList();
                offers.Add(new RerollOffer(
                    name, city, paying.Quality, paying.Silver, paying.Date, target,
                    step.Rerolls, step.Cost, step.Sale / keep, value, orderDates));
            }
        }
        return offers;
    }

    /// <summary>The offers a filter keeps, sorted best first — the same
    /// selection <see cref="BlackMarketFlips.Top" /> makes.</summary>
    public static IReadOnlyList<BlackMarketFlipPick<RerollOffer>> Top(
        IEnumerable<RerollOffer> offers, BlackMarketFilter filter, DateTimeOffset now,
        bool premium, MarketSort sort, Func<RerollOffer, SalesRate>? sales = null, int count = int.MaxValue) =>
        BlackMarketFlips.Top(offers, filter, now, premium, sort, sales, count);

    /// <summary>One rung's decision: whether selling there beats rolling on,
    /// and what the chosen branch is expected to bring.</summary>
    /// <param name="Sells">Whether the item is sold at this rung rather than rolled.</param>
    /// <param name="Value">The branch's expected value per item, in silver, after tax
    /// and less the rolls' cost.</param>
    /// <param name="Sale">The branch's expected sale, after tax, in silver.</param>
    /// <param name="Cost">The branch's expected cost of rolls, in silver.</param>
    /// <param name="Rerolls">The branch's expected number of rolls.</param>
    readonly record struct Step(bool Sells, double Value, double Sale, double Cost, double Rerolls);

    static Step[] Plan(ScannedPrice?[] orders, double keep, double itemValue)
    {
        var plan = new Step[Masterpiece + 1];
        // Rungs are decided from the top down because a roll's value depends on the choices
        // already made above it.
        for (int q = Masterpiece; q >= 1; q--)
        {
            double sell = orders[q] is { } o ? o.Silver * keep : double.NegativeInfinity;
            // Masterpiece is the top rung and cannot be rolled higher, so its only choice is to
            // sell.
            Step? roll = q >= Masterpiece ? null : Reroll(plan, q, itemValue);
            // Rolling wins only when strictly better; on a tie, or when neither branch has a
            // price, the rung sells, at negative infinity in the latter case.
            plan[q] = roll is { } r && r.Value > sell
                ? r
                : new Step(true, sell, sell, 0d, 0d);
        }
        return plan;
    }

    /// <summary>What rolling from rung <paramref name="quality"/> is expected
    /// to bring, given the decisions already made for every higher rung.</summary>
    /// <returns><see langword="null"/> when a roll never leaves the rung, or
    /// when a rung it can reach has no price.</returns>
    static Step? Reroll(Step[] plan, int quality, double itemValue)
    {
        double stay = GameRules.RerollChance(quality, quality);
        if (stay >= 1)
            return null;
        double sale = 0, cost = 0, rerolls = 0;
        for (int q = quality + 1; q <= Masterpiece; q++)
        {
            double chance = GameRules.RerollChance(quality, q);
            // Rungs a roll cannot reach add nothing and need no price, so they are skipped before
            // the price check.
            if (chance == 0)
                continue;
            // A reachable rung with no price and no way on makes the whole roll unpriceable, so
            // rolling is ruled out rather than guessed.
            if (double.IsNegativeInfinity(plan[q].Value))
                return null;
            sale += chance * plan[q].Sale;
            cost += chance * plan[q].Cost;
            rerolls += chance * plan[q].Rerolls;
        }
        double added = GameRules.RerollCostModifier(quality) * itemValue;
        // Rolls that land back on the same rung are retried, so dividing by the chance of leaving
        // turns one roll's odds into the expected total over every retry; stay of 0.5 doubles
        // sale, cost and count.
        sale /= 1 - stay;
        // Each roll pays the rung's modifier times the item value, so that charge joins the higher
        // rungs' expected costs before the same scaling.
        cost = (added + cost) / (1 - stay);
        // The one counts this rung's own roll; the rest are the rolls the plan still expects after
        // landing higher.
        rerolls = (1 + rerolls) / (1 - stay);
        return new Step(false, sale - cost, sale, cost, rerolls);
    }
}
