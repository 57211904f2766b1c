namespace BrineLio.Core.Market;

using BrineLio.Protocol.Albion;

/// <summary>One order set the client reported: the orders it carries, the market it came from,
/// and when it was seen.</summary>
public sealed record SeenUpload(string LocationId, IReadOnlyList<MarketOrder> Orders, DateTimeOffset Seen = default);
