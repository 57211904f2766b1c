namespace BrineLio.Core.Market;

/// <summary>
/// The last known price of an item - silver, when it is from, and whether it is an estimate.
/// </summary>
public sealed record MarketPrice(double Silver, DateTimeOffset Date, bool IsEstimate = false);
