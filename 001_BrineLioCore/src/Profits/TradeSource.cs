/*
 * Two trade sources, Market being the zero default.
 */
namespace BrineLio.Core.Profits;

public enum TradeSource
{
    Market = 0,
    BlackMarket = 1
}
