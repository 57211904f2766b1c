namespace BrineLio.Protocol.Albion;

/// <summary>A character's loadout: one item index per slot, 0 for an empty slot.</summary>
public sealed record Equipment(
    int MainHand, int OffHand, int Head, int Armor, int Shoes,
    int Bag, int Cape, int Mount, int Potion, int Food)
{
    /// <summary>The main-hand weapon's item index, or null when the main hand is empty.</summary>
    public int? Weapon => MainHand > 0 ? MainHand : null;

    /// <summary>The item indices of the slots that hold something.</summary>
    public IEnumerable<int> Items => new[] { MainHand, OffHand, Head, Armor, Shoes, Bag, Cape, Mount, Potion, Food }.Where(i => i > 0);

    /// <summary>Slots in the order above; missing slots are empty.</summary>
    public static Equipment FromSlots(IReadOnlyList<int> slots)
    {
        int At(int i) => i < slots.Count ? slots[i] : 0;
        return new(At(0), At(1), At(2), At(3), At(4), At(5), At(6), At(7), At(8), At(9));
    }
}
