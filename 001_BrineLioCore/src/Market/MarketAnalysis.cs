namespace BrineLio.Core.Market;

/// <summary>
/// One market operation to make: where to buy, where to sell, and what it yields.
/// </summary>
public sealed record MarketDeal(
    string BuyCity,
    double BuyPrice,
    string SellCity,
    double SellPrice,
    double Margin,
    double MarginShare,
    MarketSellMode Mode);

/// <summary>
/// Prices are in silver; margins are after tax, and shares are margins divided by the purchase
/// price.
/// </summary>
public static class MarketAnalysis
{
    /// <summary>Older than this, an offer counts as stale.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromHours(24);

    /// <summary>Older than this, an offer does not count at all.</summary>
    public static readonly TimeSpan IgnoredAfter = TimeSpan.FromDays(30);

    /// <summary>The sales tax with a premium account, then without one.</summary>
    public const double PremiumSalesTax = 0.04;

    public const double StandardSalesTax = 0.08;

    /// <summary>The fee paid to list an offer; not paid when selling instantly to a buy order.</summary>
    public const double ListingFee = 0.025;

    public static bool IsStale(MarketOffer offer, DateTimeOffset now) => now - offer.Date > StaleAfter;

    public static double SalesTax(bool premium) => premium ? PremiumSalesTax : StandardSalesTax;

    /// <summary>
    /// The best way to trade across these cities - the lowest sell offer against the highest buy
    /// order, with the tax (and the listing fee when the sale waits for a buyer) deducted. Offers
    /// older than <see cref="IgnoredAfter"/> do not count; without any usable sell offer there is
    /// no deal.
    /// </summary>
    public static MarketDeal? BestDeal(
        IEnumerable<MarketQuote> quotes, DateTimeOffset now, bool premium, bool instantOnly = false)
    {
        // Materialized once because the quotes are walked up to three times below.
        var offers = quotes.ToList();
        var buy = offers.Where(q => IsUsable(q.Sell, now)).MinBy(q => q.Sell.Silver);
        if (buy is null)
        {
            return null;
        }

        var purchase = buy.Sell.Silver;
        var tax = SalesTax(premium);

        MarketDeal? instant = null;
        // The highest buy order may sit in the same city as the purchase, since an instant sale
        // needs no travel.
        if (offers.Where(q => IsUsable(q.Buy, now)).MaxBy(q => q.Buy.Silver) is { } sell)
        {
            // Example: buy at 1000, buy order at 1200, premium tax 0.04: 1200 * 0.96 - 1000 = 152,
            // a share of 0.152.
            var margin = sell.Buy.Silver * (1 - tax) - purchase;
            instant = new MarketDeal(
                buy.City, purchase, sell.City, sell.Buy.Silver, margin, margin / purchase,
                MarketSellMode.Instant);
        }

        MarketDeal? listing = null;
        // A listing resale skips the buying city, which would only relist at or above its own
        // lowest offer.
        if (!instantOnly &&
            offers.Where(q => q.City != buy.City && IsUsable(q.Sell, now)).MaxBy(q => q.Sell.Silver)
                is { } resale)
        {
            // Example: resale at 1300, premium: 1300 * (1 - 0.04 - 0.025) - 1000 = 215.5.
            var margin = resale.Sell.Silver * (1 - tax - ListingFee) - purchase;
            listing = new MarketDeal(
                buy.City, purchase, resale.City, resale.Sell.Silver, margin, margin / purchase,
                MarketSellMode.Listing);
        }

        // On equal margins the instant sale wins; with only one kind of deal, that one is returned
        // even at a loss.
        return instant is not null && listing is not null
            ? listing.Margin > instant.Margin ? listing : instant
            : instant ?? listing;
    }

    /// <summary>
    /// A missing offer and one older than IgnoredAfter are both unusable; exactly 30 days old still
    /// counts.
    /// </summary>
    private static bool IsUsable(MarketOffer? offer, DateTimeOffset now) =>
        offer is not null && now - offer.Date <= IgnoredAfter;
}
