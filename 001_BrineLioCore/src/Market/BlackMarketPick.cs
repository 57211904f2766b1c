namespace BrineLio.Core.Market;

/// <summary>	How the Black Market has been <em>selling</em> one item lately: the sold volume
/// per day and where it's heading.
/// </summary>
public readonly record struct SalesRate(double PerDay, SalesTrend Trend, bool Known = true);

/// <summary>
/// One ranked black-market flip: the offer against what the Black Market sold lately
/// and where it's heading.
/// </summary>
public sealed record BlackMarketPick(BlackMarketOffer Offer, SalesRate Sales);
