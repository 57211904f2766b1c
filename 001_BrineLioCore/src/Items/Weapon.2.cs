namespace BrineLio.Core.Items;

public sealed class Weapon
{
    /// <summary>
    /// Empty by default, so an entry with no name set maps to the empty key in the name index.
    /// </summary>
    public string Name { get; init; } = "";
    public int UpgradePriority { get; init; }
    public int MaxItemLevel { get; init; }
    public bool IsViscossReduction { get; init; }
}
