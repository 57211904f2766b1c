namespace BrineLio.Core.Gains;

// Chests tallied for one content kind, counted by rarity tier, with their total.
public sealed record ChestTally(
    ContentKind Content,
    IReadOnlyList<int> ByRarity
)
{
    /// <summary>
    /// Recomputed on each read; an empty list gives 0, overflow throws.
    /// </summary>
    public int Total => ByRarity.Sum();
}
