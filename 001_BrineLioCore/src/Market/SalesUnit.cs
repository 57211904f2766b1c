/*
 * Time units for sales counts: Day, Week or Month, with Day the default.
 */
namespace BrineLio.Core.Market;

public enum SalesUnit
{
    Day = 0,
    Week = 1,
    Month = 2
}
