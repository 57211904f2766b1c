using System.Text.RegularExpressions;
using BrineLio.Core.Items;
using BrineLio.Core.Market;

namespace BrineLio.Core.Crafting;

/// <summary>
/// The shared crafting scan: pick the catalog items and ingredients to fetch, build the price and
/// history requests, join the answers per item, then turn the joined rows into ranked craft picks
/// priced by <see cref="CraftCalculator"/>.
/// </summary>
public static partial class CraftScan
{
    // Tier defaults: picks are ranked from T4 to T8; the scan starts at T3 so lower-tier
    // ingredients get priced as well.
    public const int MinTier = 4;
    public const int ScanMinTier = 3;
    public const int MaxTier = 8;

    public static IReadOnlyList<string> Locations => BlackMarketScan.Locations;

    /// <summary>
    /// Catalog uniques to fetch: the primaries at scan tiers plus every ingredient their recipes
    /// name. Primaries first, dupes out, Ordinal like everything here.
    /// </summary>
    public static IReadOnlyList<string> ItemsToScan(IEnumerable<string> uniqueNames, RecipeCatalog recipes)
    {
        // Lower-tier primaries are cut before their recipes are read, so their ingredients are
        // never fetched unless a kept recipe names them.
        List<string> primaries = [.. uniqueNames.Where(name => TierOf(name) >= ScanMinTier).Distinct(StringComparer.Ordinal)];
        return [.. primaries
                   .Concat(primaries.SelectMany(name => recipes.Find(name).Resources.Select(r => r.UniqueName)))
                   .Distinct(StringComparer.Ordinal)];
    }

    /// <summary>Current-prices URL for these names at every market.</summary>
    public static Uri QuotesUri(string apiHost,
        IEnumerable<string> uniqueNames) => AlbionDataMarketParser.QuotesUri(
        apiHost, uniqueNames, Locations);

    /// <summary>/api/v2/stats/history/...: daily quality-1 history per market — sales pace.</summary>
    public static Uri HistoryUri(string apiHost, IEnumerable<string> uniqueNames) =>
        new($"https://{apiHost}/api/v2/stats/history/{string.Join(',', uniqueNames.Select(Uri.EscapeDataString))}.json" +
            $"?locations={string.Join(',', Locations.Select(Uri.EscapeDataString))}&qualities=1&time-scale=24");

    /// <summary>
    /// Merge the two answers per item: the item's quote rows and its sales history. A quote row
    /// with neither a sell nor a buy price is dropped. The optional <paramref name="adjust"/> runs
    /// over the parsed quotes before they are grouped; without it the quotes stay untouched.
    /// </summary>
    public static IReadOnlyList<CraftItemScan> Items(string quotesJson, string historyJson,
        Func<IReadOnlyList<MarketQuote>, IReadOnlyList<MarketQuote>>? adjust = null)
    {
        // History is keyed by item before the quotes are grouped, so each item's sales are found
        // by one dictionary lookup instead of a scan.
        Dictionary<string, List<MarketHistory>> sales = AlbionDataMarketParser.ParseHistory(historyJson, Locations)
                                 .GroupBy(h => h.UniqueName, StringComparer.Ordinal)
                                 .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        // The adjust hook sees the raw parsed rows, so it can still fill in a price on a row the
        // sell/buy filter would otherwise drop.
        return [.. (adjust ?? (quotes => quotes))(AlbionDataMarketParser.ParseQuotes(quotesJson, Locations))
                   .Where(q => q.Sell is not null || q.Buy is not null)
                   .GroupBy(q => q.UniqueName, StringComparer.Ordinal)
                   .Select(g => new CraftItemScan(g.Key, [.. g], sales.GetValueOrDefault(g.Key) ?? []))];
    }

    /// <summary>
    /// Price every craftable item, apply the filter and sort by the chosen key, then by profit per
    /// craft and Ordinal by name.
    /// </summary>
    public static IReadOnlyList<CraftPick> Top(IReadOnlyList<CraftItemScan> results, RecipeCatalog recipes,
        CraftSettings settings, CraftFilter filter, CraftSort sort, DateTimeOffset now)
    {
        // The price lookup is built from every scanned row, ingredients included, not just from
        // the items that end up ranked.
        IReadOnlyDictionary<string, IReadOnlyList<MarketQuote>> quotes = QuotesByItem(results);
        TimeSpan period = filter.SalesPeriod ?? BlackMarketScan.DefaultSalesPeriod;
        var ranked = new List<CraftPick>();
        foreach (CraftItemScan item in results)
        {
            // --only scopes the rest of the funnel: other items are skipped, and the listed
            // ones bypass the category and profit cuts.
            if (filter.Only is { Count: > 0 } && !filter.Only.Contains(item.UniqueName)) continue;
            int tier = TierOf(item.UniqueName);
            // Tier comes from the name alone; a name without a T<n>_ prefix has tier 0 and so
            // falls below any sensible MinTier and is skipped.
            if (tier < filter.MinTier || tier > filter.MaxTier) continue;
            CraftResult? result = CraftCalculator.Calculate(item.UniqueName, recipes, quotes, settings);
            if (result is null) continue;
            if (filter.Families is { Count: > 0 } && !filter.Families.Contains(result.Family)) continue;
            // --category narrows within equipment; other families are not cut by it.
            if (filter.Only is not { Count: > 0 } && filter.Categories is { Count: > 0 } && result.Family == CraftFamily.Equipment
                && !filter.Categories.Contains(result.Category)) continue;
            // Without --only, a zero or negative profit is always dropped, even when MinProfit is
            // 0 or negative; MinProfit can only raise that floor.
            if (filter.Only is not { Count: > 0 } && (result.ProfitPerItem <= 0 || result.ProfitPerItem < filter.MinProfit)) continue;
            // Both sales rates are worked out only for kept picks, at the settings city and at the
            // Black Market, using the same period.
            ranked.Add(new CraftPick(result, SalesRateAt(item, settings.City, period, now),
                                     SalesRateAt(item, BlackMarketScan.BlackMarket, period, now)));
        }
        var sorted = ranked
            .OrderByDescending(p => sort switch
            {
                CraftSort.Share => p.Result.ProfitShare,
                CraftSort.SilverPerFocus => p.Result.SilverPerFocus ?? double.MinValue,
                CraftSort.CitySales => p.CitySales.PerDay,
                CraftSort.BlackMarketSales => p.BlackMarketSales.PerDay,
                CraftSort.ProfitPerDay => p.ProfitPerDay,
                _ => p.Result.ProfitPerCraft
            })
            // Deterministic: profit ties, then Ordinal by name.
            .ThenByDescending(p => p.Result.ProfitPerCraft).ThenBy(p => p.Result.UniqueName, StringComparer.Ordinal);
        return [.. sorted];
    }

    /// <summary>
    /// Quality-1 daily sales per item at one location, looked up in a scan.
    /// Null when the scan has nothing for that item/location or the rate is unknown.
    /// </summary>
    public static Func<string, string, double?> SalesLookup(IReadOnlyList<CraftItemScan> results,
        TimeSpan period, DateTimeOffset now)
    {
        // When one name appears in several scan rows, only the first row's sales history is used.
        var byItem = results.GroupBy(r => r.UniqueName, StringComparer.Ordinal)
                            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        return (uniqueName, city) =>
        {
            if (!byItem.TryGetValue(uniqueName, out CraftItemScan? item)) return null;
            // Only a quality-1 row counts, matching the qualities=1 history request; a row for
            // another quality yields null.
            MarketHistory? sold = item.Sales.FirstOrDefault(s => s.City == city && s.Quality == 1);
            if (sold is null) return null;
            // The lookup passes a count of 1 with the history days; the rate is then read only
            // when SalesRate reports it as known.
            SalesRate rate = BlackMarketScan.SalesRate(new BlackMarketSales(1, sold.Days), period, now, true);
            return rate.Known ? rate.PerDay : null;
        };
    }

    /// <summary>
    /// Every item a rescan of this ranking needs priced: the first `depth` ranked picks plus
    /// their ingredients. Null when depth is 0 or there are no picks.
    /// </summary>
    public static IReadOnlyList<string>? ItemsToRescan(IReadOnlyList<CraftPick> ranked, int depth) =>
        depth == 0 || ranked.Count == 0 ? null
        : [.. ranked.Take(depth).Select(p => p.Result.UniqueName)
                    .Concat(ranked.Take(depth).SelectMany(p => p.Result.Ingredients.Select(i => i.UniqueName)))
                    .Distinct(StringComparer.Ordinal)];

    /// <summary>
    /// The distinct equipment categories in a catalog — the `--category` filter's menu.
    /// </summary>
    public static IReadOnlyList<string> EquipmentCategories(RecipeCatalog recipes) =>
        [.. recipes.UniqueNames
            .Select(name => (name, r: recipes.Find(name)))
            .Where(p => p.r is { Resources.Count: > 0 } && CraftCalculator.FamilyOf(p.name, p.r.Category) == CraftFamily.Equipment
                        && p.r.Category.Length > 0)
            .Select(p => p.r.Category)
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)];

    /// <summary>
    /// All quote rows per item, grouped Ordinal — the price lookup the calculator reads.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<MarketQuote>> QuotesByItem(IEnumerable<CraftItemScan> results) =>
        results.GroupBy(r => r.UniqueName, StringComparer.Ordinal)
               .ToDictionary(g => g.Key, g => (IReadOnlyList<MarketQuote>)[.. g.SelectMany(r => r.Quotes)],
                             StringComparer.Ordinal);

    /// <summary>The tier digit of a `T&lt;n&gt;_` unique name; 0 when there is none.</summary>
    public static int TierOf(string uniqueName)
    {
        Match m = Tier().Match(uniqueName);
        // The pattern allows exactly one digit from 1 to 8, so subtracting '0' gives the tier
        // directly; for example "T6_X" gives 6.
        return m.Success ? m.Groups[1].Value[0] - '0' : 0;  // single digit 1..8: no Int32.Parse
    }

    /// <summary>Quality-1 daily sales of an item at one location.</summary>
    private static SalesRate SalesRateAt(CraftItemScan item, string location, TimeSpan period, DateTimeOffset now)
    {
        MarketHistory? sold = item.Sales.FirstOrDefault(s => s.City == location && s.Quality == 1);
        return BlackMarketScan.SalesRate(sold is null ? null : new BlackMarketSales(1, sold.Days), period, now, true);
    }

    /// <summary>
    /// The trailing underscore makes sure only a single digit is read; a name like "T10_X" does not
    /// match and gets tier 0.
    /// </summary>
    [GeneratedRegex(@"^T([1-8])_")]
    private static partial Regex Tier();
}
