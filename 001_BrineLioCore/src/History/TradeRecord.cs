using BrineLio.Core.Profits;

namespace BrineLio.Core.History;

/// <summary>A market sale or purchase, tagged with where it was recorded from.</summary>
public sealed record TradeRecord(DateTimeOffset Time, Guid Session, TradeSource Source, string City,
    bool IsBuy, string Item, int Quality, int Amount, double UnitPrice, double Tax, double Fee,
    long? MailId = null) : HistoryRecord(Time, Session)
{
    /// <summary>
    /// Gross before tax and fee; for example 5 units at 200 gives 1000.
    /// </summary>
    public double Total => UnitPrice * Amount;

    /// <summary>What the transaction earned or cost: income less tax and fee on a sale,
    /// grossed up by the fee on a purchase.</summary>
    public double Money => IsBuy ? -(Total + Fee) : Total - Tax - Fee;
}
