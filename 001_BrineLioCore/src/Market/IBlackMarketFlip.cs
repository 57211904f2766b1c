/*
 * Read-only view of one black-market flip: an item's city, quality and price beside a sale name,
 * quality and price, a cost and dates, with Profit and ProfitShare each taking a premium flag.
 */
namespace BrineLio.Core.Market;

public interface IBlackMarketFlip
{
    string UniqueName
    {
        get;
    }

    string SaleName
    {
        get;
    }

    string City
    {
        get;
    }

    int Quality
    {
        get;
    }

    double Price
    {
        get;
    }

    int SaleQuality
    {
        get;
    }

    double SalePrice
    {
        get;
    }

    double Cost
    {
        get;
    }

    IEnumerable<DateTimeOffset> Dates
    {
        get;
    }

    double Profit(bool premium);

    double ProfitShare(bool premium);
}
