namespace BrineLio.Core.Gains;

// The gain totals at an instant: Fame, Fame credits and Silver.
public sealed record GainPoint(
    DateTimeOffset Time,
    double Fame,
    double FameCredits,
    double Silver
);
