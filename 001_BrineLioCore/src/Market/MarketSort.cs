/*
 * Five market sort keys; Silver is zero and so the default.
 */
namespace BrineLio.Core.Market;

public enum MarketSort
{
    Silver = 0,
    Share = 1,
    Sales = 2,
    BuyPrice = 3,
    BlackMarketPrice = 4
}
