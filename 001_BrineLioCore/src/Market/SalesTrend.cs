/*
 * Sales trend directions, with Flat at zero as the default.
 */
namespace BrineLio.Core.Market;

public enum SalesTrend
{
    Flat = 0,
    Up = 1,
    Down = 2
}
