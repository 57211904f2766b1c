using BrineLio.Core.Gains;

namespace BrineLio.Core.History;

/// <summary>One minute's worth of gain totals for one kind of content. <see cref="Silver"/> sums the
/// picked-up and bagged portions, which are kept apart.</summary>
public sealed record GainMinuteRecord(DateTimeOffset Time, Guid Session, ContentKind Content,
    double Fame, double FameCredits, double Might, double Favor,
    double SilverPickedUp, double SilverBags) : HistoryRecord(Time, Session)
{
    /// <summary>
    /// Derived on every read and never stored, so the two silver parts stay the only source and
    /// cannot drift from the sum.
    /// </summary>
    public double Silver => SilverPickedUp + SilverBags;
}
