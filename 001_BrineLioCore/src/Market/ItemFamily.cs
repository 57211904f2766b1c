using BrineLio.Core.Items;

namespace BrineLio.Core.Market;

/// <summary>
/// A single item of the game in every sold variant of it: its tiers, its enchantment levels, and
/// the variants standing for them (see <see cref="ItemVariant"/>).
/// </summary>
public sealed class ItemFamily
{
    public ItemFamily(string key, IReadOnlyList<ItemVariant> variants)
    {
        Key = key;
        Variants = variants;
        // Variants with no tier add nothing here; they are still reached through
        // EnchantmentsOf(null) and Find(null, ...).
        Tiers = [.. variants.Where(v => v.Tier is not null).Select(v => v.Tier!.Value).Distinct().Order()];
    }

    /// <summary>The key of this item.</summary>
    public string Key { get; }

    /// <summary>
    /// Kept as passed in, so Find returns the first match in this order when two variants share a
    /// tier and enchantment.
    /// </summary>
    public IReadOnlyList<ItemVariant> Variants { get; }

    /// <summary>The distinct tiers of the variants, lowest first.</summary>
    public IReadOnlyList<int> Tiers { get; }

    /// <summary>The enchantment levels offered in <paramref name="tier"/>, lowest first.</summary>
    public IReadOnlyList<int> EnchantmentsOf(int? tier) =>
        [.. Variants.Where(v => v.Tier == tier).Select(v => v.Enchantment).Distinct().Order()];

    /// <summary>
    /// The item of this family for a tier and enchantment, or none when no variant has that
    /// combination.
    /// </summary>
    public Item? Find(int? tier, int enchantment) =>
        Variants.FirstOrDefault(v => v.Tier == tier && v.Enchantment == enchantment)?.Item;
}

/// <summary>An item together with the family it belongs to.</summary>
public sealed record ItemMatch(ItemFamily Family, Item Item);
