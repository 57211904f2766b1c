using System.Text.RegularExpressions;
using BrineLio.Core.Items;
using BrineLio.Protocol;

namespace BrineLio.Core.Market;

/// <summary>
/// Black Market scan: which items to price across the cities and the Black Market, and the
/// flips from a city's sell order into a Black Market buy order.
/// </summary>
public static partial class BlackMarketScan
{
    /// <summary>
    /// This value is compared for exact, case-sensitive equality with the quotes' City and is also
    /// sent as the history location.
    /// </summary>
    public const string BlackMarket = "Black Market";

    /// <summary>How often a full scan may run.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(30);

    /// <summary>Gap a manual Refresh is held to.</summary>
    public static readonly TimeSpan ManualGap = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The narrowest scan depth equals this page size.
    /// </summary>
    public const int PageSize = 50;

    /// <summary>The scan depth that scans every item.</summary>
    public const int FullScan = 0;

    /// <summary>How far back a scan's newest quote may lag behind real time before the row says so.</summary>
    public static IReadOnlyList<TimeSpan> MaxAges { get; } =
    [
        TimeSpan.FromHours(1),
        TimeSpan.FromHours(6),
        TimeSpan.FromHours(24),
        TimeSpan.FromDays(3),
        TimeSpan.FromDays(7),
        TimeSpan.FromDays(30)
    ];

    /// <summary>One automatic scan's reach, from the narrowest to the full scan.</summary>
    public static IReadOnlyList<int> ScanDepths { get; } = [PageSize, 100, 200, FullScan];

    /// <summary>
    /// The items to scan again next run: the first <paramref name="depth"/> items the ranked flips
    /// buy, together with the items they sell as and any <paramref name="extra"/> names.
    /// Null for a full scan or when nothing is ranked.
    /// </summary>
    public static IReadOnlyList<string>? ItemsToRescan(IReadOnlyList<IBlackMarketFlip> ranked, int depth, IEnumerable<string>? extra = null)
    {
        // Null means the caller should scan everything rather than an empty list.
        if (depth == FullScan || ranked.Count == 0)
            return null;
        // Distinct comes before Take, so depth counts distinct bought items, not flips. An item
        // with several flips uses up only one slot.
        var bought = ranked.Select(flip => flip.UniqueName).Distinct(StringComparer.Ordinal).Take(depth).ToHashSet(StringComparer.Ordinal);
        // Every flip of a kept item adds its sale name, so one bought item can bring in several
        // sale names.
        return [.. ranked.Where(flip => bought.Contains(flip.UniqueName)).SelectMany(flip => new[] { flip.UniqueName, flip.SaleName }).Concat(extra ?? []).Distinct(StringComparer.Ordinal)];
    }

    /// <summary>Appended to an item's name when it is enchanted, so the search matches "Warmaster 4.3".</summary>
    public static string SearchText(string name, string uniqueName)
    {
        // TierOf returns enchantment 0 for both unenchanted and non-equipment names, so either
        // case leaves the name unchanged.
        var (tier, enchantment) = TierOf(uniqueName);
        return enchantment <= 0 ? name : $"{name} {tier}.{enchantment}";
    }

    /// <summary>Whether a scan is due: none has run yet, or the last one is at least <see cref="Interval"/> old.</summary>
    public static bool IsDue(DateTimeOffset? lastScan, DateTimeOffset now) =>
        lastScan is not { } last || now - last >= Interval;

    /// <summary>Equipment slot → the equipment filter it satisfies; null for a name that isn't equipment.</summary>
    public static EquipmentCategory? CategoryOf(string uniqueName) => Equipment().Match(uniqueName) is not { Success: true } match ? null : match.Groups["slot"].Value switch
    {
        "MAIN" or "2H" => EquipmentCategory.Weapon,
        "OFF" => EquipmentCategory.OffHand,
        "HEAD" => EquipmentCategory.Head,
        "ARMOR" => EquipmentCategory.Armor,
        "SHOES" => EquipmentCategory.Shoes,
        "BAG" => EquipmentCategory.Bag,
        _ => EquipmentCategory.Cape
    };

    /// <summary>Everything worth pricing: the dictionary's unique names plus the upgrade materials.</summary>
    public static IReadOnlyList<string> ItemsToScan(IEnumerable<Item> items) =>
        items.Select(item => item.UniqueName).Where(name => name.Length > 0).Distinct(StringComparer.Ordinal)
            .Concat(UpgradeFlip.Materials).ToList();

    /// <summary>
    /// Locations includes the Black Market itself, so one request prices both ends of every flip.
    /// </summary>
    public static Uri QuotesUri(string apiHost, IEnumerable<string> uniqueNames) => AlbionDataMarketParser.QuotesUri(apiHost, uniqueNames, Locations);

    public static IReadOnlyList<MarketQuote> ParseQuotes(string json) => AlbionDataMarketParser.ParseQuotes(json, Locations);

    /// <summary>
    /// Every flip in the quotes: a city's sell order, at the Black Market order's quality or better,
    /// that is cheaper than the Black Market buy order for the same item.
    /// </summary>
    public static IReadOnlyList<BlackMarketOffer> Offers(IEnumerable<MarketQuote> quotes)
    {
        List<BlackMarketOffer> offers = [];
        foreach (var item in quotes.GroupBy(q => q.UniqueName, StringComparer.Ordinal))
        {
            var orders = item.Where(q => q.City == BlackMarket && q.Buy != null).ToList();
            var sells = item.Where(q => q.City != BlackMarket && q.Sell != null).ToList();
            foreach (var order in orders)
                foreach (var sell in sells.Where(s => s.Quality >= order.Quality && s.Sell!.Silver < order.Buy!.Silver))
                    offers.Add(new BlackMarketOffer(item.Key, sell.City, sell.Quality, sell.Sell!.Silver, sell.Sell.Date, order.Quality, order.Buy!.Silver, order.Buy.Date));
        }
        return offers;
    }

    /// <summary>
    /// Parses a scan: for each item its flips, its Black Market sales by quality and every price
    /// quoted for it (Black Market buy orders, the cities' sell orders).
    /// </summary>
    /// <param name="adjust">
    /// Applied to the parsed quotes before offers and prices are read from them; without it the
    /// quotes are used as they are.
    /// </param>
    public static IReadOnlyList<BlackMarketItemScan> Items(string quotesJson, string historyJson, Func<IReadOnlyList<MarketQuote>, IReadOnlyList<MarketQuote>>? adjust = null)
    {
        var sales = AlbionDataMarketParser.ParseHistory(historyJson, [BlackMarket]).GroupBy(h => h.UniqueName, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Select(h => new BlackMarketSales(h.Quality, h.Days)).ToList(), StringComparer.Ordinal);
        // When adjust is null, the identity is used, so offers and prices come from the same quote
        // list either way.
        var quotes = (adjust ?? (q => q))(ParseQuotes(quotesJson));
        var offers = Offers(quotes).GroupBy(o => o.UniqueName, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        // Black Market rows report their buy order and city rows their sell order. Rows without
        // that side are dropped. An item left with no price is missing from the result, even if it
        // has sales history.
        return quotes.Select(q => new { q.UniqueName, Price = q.City == BlackMarket ? q.Buy == null ? null : new ScannedPrice(q.City, q.Quality, q.Buy.Silver, q.Buy.Date) : q.Sell == null ? null : new ScannedPrice(q.City, q.Quality, q.Sell.Silver, q.Sell.Date) })
            .Where(p => p.Price != null).GroupBy(p => p.UniqueName, StringComparer.Ordinal)
            .Select(g => new BlackMarketItemScan(g.Key, offers.GetValueOrDefault(g.Key) ?? [], sales.GetValueOrDefault(g.Key) ?? [], [.. g.Select(p => p.Price!)]))
            .ToList();
    }

    /// <summary>
    /// Sales per day over the period before today, and whether its later half sold more or less
    /// than the earlier one. With `knownDaysOnly` the count is averaged over the days that have
    /// data, falling back to the freshest day of the last week when the period holds none.
    /// </summary>
    public static SalesRate SalesRate(BlackMarketSales? sales, TimeSpan period, DateTimeOffset now, bool knownDaysOnly = false)
    {
        if (sales == null || period <= TimeSpan.Zero) return default;
        // Days are bucketed by UTC midnight. Today's partial count is excluded below so the rate
        // isn't pulled down by an unfinished day.
        var today = new DateTimeOffset(now.UtcDateTime.Date, TimeSpan.Zero);
        var start = today - period; var middle = today - period / 2;
        var days = sales.Days.Where(d => d.Date >= start && d.Date < today).ToList(); // today is left out
        // With knownDaysOnly, an item whose period holds no sales still gets a rate from its most
        // recent day within the last seven. A 1-day period then shows yesterday's count, or the
        // day before's, rather than zero.
        if (knownDaysOnly && days.Count == 0 && sales.Days.Where(d => d.Date >= today - TimeSpan.FromDays(7) && d.Date < today).MaxBy(d => d.Date) is { } freshest) days = [freshest];
        // Without knownDaysOnly, days missing from the history count as zero sales. For example,
        // 30 sales spread over 3 days in a 7-day period give 30 / 7 ≈ 4.29 per day, while
        // knownDaysOnly gives 30 / 3 = 10.
        var perDay = knownDaysOnly
            ? days.Count == 0 ? 0 : days.Sum(d => d.Count) / (double)days.Count
            : days.Sum(d => d.Count) / period.TotalDays;
        // A day falling exactly on middle counts as earlier. With 7 days, middle is today minus
        // 3.5 days, so the four days from today-7 to today-4 are earlier and the three from
        // today-3 to today-1 are recent. The halves are not equal in length.
        var recent = days.Where(d => d.Date > middle).Sum(d => d.Count); var earlier = days.Where(d => d.Date <= middle).Sum(d => d.Count);
        // The trend needs a swing of more than 15% to count. With 100 sales earlier, 116 is Up, 84
        // is Down and anything from 85 to 115 is Flat. Periods shorter than two days have no
        // halves to compare, so they are always Flat.
        var trend = period < TimeSpan.FromDays(2) || recent == 0 && earlier == 0 ? SalesTrend.Flat : recent > earlier * 1.15 ? SalesTrend.Up : recent < earlier * 0.85 ? SalesTrend.Down : SalesTrend.Flat;
        return new SalesRate(perDay, trend, true);
    }

    /// <summary>Tier and enchantment, (0, 0) for a name that isn't equipment.</summary>
    public static (int Tier, int Enchantment) TierOf(string uniqueName) => Equipment().Match(uniqueName) is not { Success: true } match ? (0, 0) : (match.Groups["tier"].Value[0] - '0', match.Groups["enchantment"].Success ? match.Groups["enchantment"].Value[0] - '0' : 0);

    /// Items to flip: a Black Market buy order into a cheaper sell order in another city, at its
    /// best quality against a sell order of the same or better.
    ///
    /// `MinSalesPerDay` narrows to items that actually sell on the Black Market.
    public static IReadOnlyList<BlackMarketOffer> Top(IEnumerable<BlackMarketOffer> offers, BlackMarketFilter filter, DateTimeOffset now, bool premium, MarketSort sort, int count = int.MaxValue) =>
        Top(offers.GroupBy(o => o.UniqueName, StringComparer.Ordinal).Select(g => new BlackMarketItemScan(g.Key, [.. g], Array.Empty<BlackMarketSales>(), null)).ToList(), filter, now, premium, sort, count).Select(pick => pick.Offer).ToList();

    public static IReadOnlyList<BlackMarketPick> Top(IEnumerable<BlackMarketItemScan> items, BlackMarketFilter filter, DateTimeOffset now, bool premium, MarketSort sort, int count = int.MaxValue)
    {
        var period = filter.SalesPeriod ?? DefaultSalesPeriod;
        return items
            .Select(item => item.Offers.Where(o => o.City == filter.City && filter.Accepts(o, now, premium))
                .Select(o => new BlackMarketPick(o, SalesRate(item.Sales.FirstOrDefault(s => s.Quality == o.BlackMarketQuality), period, now)))
                .Where(p => p.Sales.PerDay >= filter.MinSalesPerDay)
                .MaxBy(p => sort == MarketSort.Share ? p.Offer.ProfitShare(premium) : p.Offer.Profit(premium)))
            .OfType<BlackMarketPick>()
            .OrderByDescending(p => sort switch { MarketSort.Share => p.Offer.ProfitShare(premium), MarketSort.Sales => p.Sales.PerDay, MarketSort.BuyPrice => -p.Offer.Price, MarketSort.BlackMarketPrice => p.Offer.BlackMarketPrice, _ => p.Offer.Profit(premium) })
            .ThenByDescending(p => p.Offer.Profit(premium))
            .ThenBy(p => p.Offer.UniqueName, StringComparer.Ordinal)
            .Take(count)
            .ToList();
    }

    /// <summary>The sales periods, in days, the filter can ask for.</summary>
    public static IReadOnlyList<int> SalesPeriodDays { get; } = [1, 3, 7, 14, 30];

    /// <summary>The sales period read when a filter sets none.</summary>
    public static readonly TimeSpan DefaultSalesPeriod = TimeSpan.FromDays(7);

    /// <summary>Daily Black Market sales history for the given items, at every quality.</summary>
    public static Uri HistoryUri(string apiHost, IEnumerable<string> uniqueNames) =>
        new($"https://{apiHost}/api/v2/stats/history/{string.Join(',', uniqueNames.Select(Uri.EscapeDataString))}.json" +
            $"?locations={Uri.EscapeDataString(BlackMarket)}&qualities={string.Join(',', AlbionDataMarketParser.Qualities)}&time-scale=24");

    /// <summary>The regular cities and the <b>Black Market</b>.</summary>
    public static IReadOnlyList<string> Locations { get; } = [.. AlbionDataMarketParser.Cities, BlackMarket];

    /// Equipment and its tier and enchantment (@0..@4) from the unique name.
    [GeneratedRegex(@"^T(?<tier>[4-8])_(?<slot>MAIN|2H|OFF|HEAD|ARMOR|SHOES|BAG|CAPEITEM|CAPE)(_[A-Z0-9_]+)?(@(?<enchantment>[0-4]))?$")]
    private static partial Regex Equipment();
}
