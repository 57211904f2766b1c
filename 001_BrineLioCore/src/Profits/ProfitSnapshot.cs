using BrineLio.Core.DamageMeter;
using BrineLio.Core.History;
using BrineLio.Core.Localization;

namespace BrineLio.Core.Profits;

/// <summary>
/// What the logged trades added up to for one item.
/// </summary>
/// <param name="Item">The item name.</param>
/// <param name="Bought">How many were bought.</param>
/// <param name="Spent">What was paid for them.</param>
/// <param name="Sold">How many were sold.</param>
/// <param name="Earned">What came in for them, before taxes.</param>
/// <param name="Charges">The sales taxes and transfer fees taken out of <paramref name="Earned"/>.</param>
public sealed record ItemProfit(string Item, int Bought, double Spent, int Sold, double Earned, double Charges)
{
    /// <summary>What remained of the sales once taxes and fees were taken out, minus what the purchases cost.</summary>
    public double Profit => Earned - Charges - Spent;
}

/// <summary>
/// One point of the profit chart: the running result after a trade.
/// </summary>
/// <param name="Time">When the trade happened.</param>
/// <param name="Profit">The result of every trade so far.</param>
public sealed record ProfitPoint(DateTimeOffset Time, double Profit);

/// <summary>
/// How the logged trades ended up.
/// </summary>
/// <remarks>
/// <see cref="From"/> starts from zero every time over everything it is given, so an edited or deleted
/// trade is reflected without keeping a list of its own.
/// </remarks>
public sealed record ProfitSnapshot(
    double Spent,
    double Earned,
    double Taxes,
    double Fees,
    IReadOnlyList<ItemProfit> Items,
    IReadOnlyList<ProfitPoint> Points,
    IReadOnlyList<TradeRecord> Trades)
{
    /// <summary>The silver of the trades, after what was deducted from them.</summary>
    public double Profit => Earned - Taxes - Fees - Spent;

    /// <summary>The result as text to share, for <paramref name="period"/>.</summary>
    public string ToShareText(TextCatalog texts, string period)
    {
        string Short(double silver) => DamageMeterSnapshot.ShortAmount(silver, texts.Numbers);

        return texts.Format("share.profits",
            ("period", period),
            ("profit", (Profit > 0 ? "+" : string.Empty) + Short(Profit)),
            ("spent", Short(Spent)),
            ("earned", Short(Earned)),
            ("charges", Short(Taxes + Fees)));
    }

    /// <summary>The result of <paramref name="trades"/>, counted with <paramref name="sources"/>, ordered by time.</summary>
    /// <remarks>
    /// Only the trades from the chosen sources feed the result.
    /// </remarks>
    public static ProfitSnapshot From(IEnumerable<TradeRecord> trades, IReadOnlySet<TradeSource> sources)
    {
        // Ordering here fixes both the chart's running total, which must grow in time order, and
        // the reversed trade list, which shows the newest trade first.
        List<TradeRecord> ordered = [.. trades.Where(t => sources.Contains(t.Source)).OrderBy(t => t.Time)];

        // With no matching trades, the shared empty snapshot comes back, so Points and Items are
        // empty rather than holding a single zero point.
        if (ordered.Count == 0)
        {
            return Empty;
        }

        // Items are grouped by exact, case-sensitive name, so names differing only in case count
        // as separate items. They are listed from most to least profitable.
        List<ItemProfit> items = [.. ordered
            .GroupBy(t => t.Item, StringComparer.Ordinal)
            .Select(g =>
            {
                // A trade that is not a buy counts as a sale. Charges below sum the tax and fee of
                // every trade of the item, bought or sold.
                IEnumerable<TradeRecord> sales = g.Where(t => !t.IsBuy);

                return new ItemProfit(
                    g.Key,
                    g.Where(t => t.IsBuy).Sum(t => t.Amount),
                    g.Where(t => t.IsBuy).Sum(t => t.Total),
                    sales.Sum(t => t.Amount),
                    sales.Sum(t => t.Total),
                    g.Sum(t => t.Tax + t.Fee));
            })
            .OrderByDescending(i => i.Profit)];

        // Sized for one point per trade, since every trade adds exactly one point.
        List<ProfitPoint> points = new(ordered.Count);
        double running = 0;

        foreach (TradeRecord trade in ordered)
        {
            // The chart adds each trade's Money. The totals below are built from Total, Tax and
            // Fee instead.
            running += trade.Money;
            points.Add(new ProfitPoint(trade.Time, running));
        }

        return new ProfitSnapshot(
            ordered.Where(t => t.IsBuy).Sum(t => t.Total),
            ordered.Where(t => !t.IsBuy).Sum(t => t.Total),
            ordered.Sum(t => t.Tax),
            ordered.Sum(t => t.Fee),
            items,
            points,
            [.. ordered.AsEnumerable().Reverse()]);
    }

    /// <summary>The result with nothing logged: nothing to chart and nothing to count.</summary>
    public static ProfitSnapshot Empty { get; } = new(0, 0, 0, 0, [], [], []);
}
