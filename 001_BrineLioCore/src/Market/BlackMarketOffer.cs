namespace BrineLio.Core.Market;

/// <summary>	A black-market sale: an item bought in-city, sold in the Black Market. All
/// prices are per item, in silver. <c>PriceDate</c>/<c>BlackMarketDate</c> are the newest point
/// of each side - "as of", not each graph's full range. </summary>
public sealed record BlackMarketOffer(string UniqueName, string City, int Quality, double Price, System.DateTimeOffset PriceDate, int BlackMarketQuality, double BlackMarketPrice, System.DateTimeOffset BlackMarketDate) : IBlackMarketFlip
{
    /// <summary>
    /// The black-market side supplies the sale name, quality and price, while the city price is the
    /// cost, so the tax in Profit falls only on the sale.
    /// </summary>
    string IBlackMarketFlip.SaleName
        => UniqueName;

    int IBlackMarketFlip.SaleQuality
        => BlackMarketQuality;

    double IBlackMarketFlip.SalePrice
        => BlackMarketPrice;

    double IBlackMarketFlip.Cost
        => Price;

    /// <summary>
    /// Both sides' newest points, so a consumer can tell how fresh the flip is from the older of
    /// the two.
    /// </summary>
    System.Collections.Generic.IEnumerable<System.DateTimeOffset> IBlackMarketFlip.Dates
        => [ PriceDate, BlackMarketDate ];

    /// <summary>	Silver per item left after selling to the Black Market, net of sales tax. </summary>
    public double Profit(bool premium)
        => BlackMarketPrice * (1d - MarketAnalysis.SalesTax(premium)) - Price;

    /// <summary>	The profit, as a share of the buy cost. </summary>
    public double ProfitShare(bool premium)
        => Profit(premium) / Price;
}
