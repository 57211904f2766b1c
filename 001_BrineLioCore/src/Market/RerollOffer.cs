using BrineLio.Core.Items;

namespace BrineLio.Core.Market;

/// <summary>An order worth buying and rerolling: the item is bought at its
/// quality, rolled until it reaches a rung where a buy order pays more, and
/// sold there.</summary>
/// <param name="UniqueName">The order's item.</param>
/// <param name="City">Where the order is.</param>
/// <param name="Quality">The order's quality, the rung it is bought at.</param>
/// <param name="Price">What the order costs, in silver, up front.</param>
/// <param name="PriceDate">When that order was seen.</param>
/// <param name="TargetQuality">The lowest rung above the order at which the
/// rolled item is sold.</param>
/// <param name="ExpectedRerolls">The expected number of rolls.</param>
/// <param name="ExpectedRerollCost">The expected cost of the rolls, in
/// silver (see <see cref="GameRules.RerollCostModifier"/>).</param>
/// <param name="SalePrice">The expected sale of the rolled item, before tax,
/// in silver.</param>
/// <param name="ItemValue">The item's base value, in silver.</param>
/// <param name="OrderDates">The dates of the orders the rolled item is
/// expected to be sold to.</param>
public sealed record RerollOffer(
    string UniqueName,
    string City,
    int Quality,
    double Price,
    DateTimeOffset PriceDate,
    int TargetQuality,
    double ExpectedRerolls,
    double ExpectedRerollCost,
    double SalePrice,
    double ItemValue,
    IReadOnlyList<DateTimeOffset> OrderDates) : IBlackMarketFlip
{
    /// <summary>The item the sale offer buys.</summary>
    public string SaleName => UniqueName;

    /// <summary>The rung the sale offer buys at.</summary>
    public int SaleQuality => TargetQuality;

    /// <summary>What the round costs: the order up front plus the expected
    /// cost of the rolls.</summary>
    public double Cost => Price + ExpectedRerollCost;

    /// <summary>Every date the offer was priced from — the order's and the
    /// sale's alike.</summary>
    public IEnumerable<DateTimeOffset> Dates => new[] { PriceDate }.Concat(OrderDates);

    /// <summary>What the round brings in: the rolled item's sale, less the
    /// market's cut and the cost.</summary>
    public double Profit(bool premium) =>
        SalePrice * (1 - MarketAnalysis.SalesTax(premium)) - Cost;

    /// <summary>Profit over what the round costs.</summary>
    public double ProfitShare(bool premium) => Profit(premium) / Cost;
}
