namespace BrineLio.Core.Market;

/// <summary>One enchanting material an <see cref="UpgradeOffer"/> buys.</summary>
public sealed record UpgradeMaterial(string UniqueName, int Count, double UnitPrice, DateTimeOffset Date)
{
    /// <summary>Silver for all the copies of the material.</summary>
    public double Total => Count * UnitPrice;
}
