using System.Text.RegularExpressions;
using BrineLio.Core.Items;

namespace BrineLio.Core.Market;

/// <summary>
/// The automatic feed (done by the app): which items are worth scanning, which are due for it,
/// and the best deals it found.
/// </summary>
public static partial class MarketScan
{
    /// <summary>How long a scan is good for; past it, a new scan is due.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromHours(3);

    /// <summary>How soon after the last scan a manual one is allowed.</summary>
    public static readonly TimeSpan ManualGap = TimeSpan.FromMinutes(10);

    /// <summary>How many ranked deals the overview keeps.</summary>
    public const int TopCount = 50;

    // A gear piece, a refining good, a potion or a meal of tier 4 to 8.
    [GeneratedRegex(
        @"^T[4-8]_(MAIN|2H|OFF|HEAD|ARMOR|SHOES|BAG|CAPE|CAPEITEM|WOOD|ORE|FIBER|HIDE|ROCK|PLANKS|METALBAR|CLOTH|LEATHER|STONEBLOCK|POTION|MEAL)(_|@|$)")]
    private static partial Regex ScannedName();

    /// <summary>
    /// The name must start with the tier; the category must end at "_", "@" or the end, so e.g.
    /// "T4_BAGX" does not match.
    /// </summary>
    public static bool IsScanned(string uniqueName) => ScannedName().IsMatch(uniqueName);

    /// <summary>
    /// What a scan asks the service about: the scanned items among the given ones,
    /// once per unique name.
    /// </summary>
    public static IReadOnlyList<string> ItemsToScan(IEnumerable<Item> items) =>
        [.. items.Select(item => item.UniqueName).Where(IsScanned).Distinct(StringComparer.Ordinal)];

    /// <summary>Whether the last scan is older than the interval (or there is none).</summary>
    public static bool IsDue(DateTimeOffset? lastScan, DateTimeOffset now) =>
        lastScan is not { } done || now - done >= Interval;

    /// <summary>Whether a manual scan is allowed now, or the results are still fresh.</summary>
    public static bool CanScanNow(DateTimeOffset? lastScan, DateTimeOffset now) =>
        lastScan is not { } done || now - done >= ManualGap;

    /// <summary>
    /// Every best deal of the collected offers: per item and quality the cheapest sell offer against
    /// the highest buy order among the cities with a usable one. Ordering and cutting are separate -
    /// a premium switch in the overview only re-ranks the same surviving deals.
    /// </summary>
    public static IReadOnlyList<MarketOpportunity> Opportunities(
        IEnumerable<MarketQuote> quotes, DateTimeOffset now) =>
    [
        .. quotes.GroupBy(q => (q.UniqueName, q.Quality))
            .Select(group => (group.Key, Deal: MarketAnalysis.BestDeal(group, now, premium: true, instantOnly: true)))
            .Where(entry => entry.Deal is { } deal && deal.SellPrice > deal.BuyPrice)
            .Select(entry => new MarketOpportunity(
                entry.Key.UniqueName, entry.Key.Quality,
                entry.Deal!.BuyCity, entry.Deal.BuyPrice, entry.Deal.SellCity, entry.Deal.SellPrice)),
    ];

    /// <summary>
    /// The trades the overview shows for a profile: only what survives its tax makes money, by its
    /// margin or its share of the purchase, the ties in a fixed order, then the top ones.
    /// </summary>
    public static IReadOnlyList<MarketOpportunity> Top(
        IEnumerable<MarketOpportunity> opportunities, bool premium, MarketSort sort, int count = TopCount) =>
    [
        .. (sort == MarketSort.Share
            ? opportunities.Where(o => o.Margin(premium) > 0).OrderByDescending(o => o.MarginShare(premium))
            : opportunities.Where(o => o.Margin(premium) > 0).OrderByDescending(o => o.Margin(premium)))
            .ThenBy(o => o.UniqueName, StringComparer.Ordinal)
            .Take(count),
    ];
}

/// <summary>One arbitrage per item and quality: where to buy and where to sell instantly.</summary>
public sealed record MarketOpportunity(
    string UniqueName,
    int Quality,
    string BuyCity,
    double BuyPrice,
    string SellCity,
    double SellPrice)
{
    /// <summary>The flat silver yield, after the sales tax.</summary>
    public double Margin(bool premium) =>
        SellPrice * (1 - MarketAnalysis.SalesTax(premium)) - BuyPrice;

    /// <summary>The yield as a share of the purchase price.</summary>
    public double MarginShare(bool premium) => Margin(premium) / BuyPrice;
}
