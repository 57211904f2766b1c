/*
 * Two ways of selling on the market, Instant being the default.
 */
namespace BrineLio.Core.Market;

public enum MarketSellMode
{
    Instant = 0,
    Listing = 1
}
