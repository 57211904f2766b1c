/*
 * Six sort keys for craft results, numbered explicitly so integer casts keep their meaning.
 */
namespace BrineLio.Core.Crafting;

public enum CraftSort
{
    Profit = 0,
    Share = 1,
    SilverPerFocus = 2,
    CitySales = 3,
    BlackMarketSales = 4,
    ProfitPerDay = 5
}
