namespace BrineLio.Core.Gains;

// One segment of a gain breakdown: a grouping key and the amount it earned.
public sealed record GainShare<TKey>(
    TKey Key,
    double Amount
);
