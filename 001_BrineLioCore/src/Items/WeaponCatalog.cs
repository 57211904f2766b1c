using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace BrineLio.Core.Items;

public static partial class WeaponCatalog
{
    /// <summary>
    /// Built once, on the first IndexOf call, from whatever Weapons holds at that moment.
    /// </summary>
    static readonly Lazy<Dictionary<string, int>> IndexByName = new(() =>
    {
        // Ordinal comparison keeps name lookups case-sensitive and culture-independent.
        var map = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (index, weapon) in Weapons)
        {
            // Assigning through the indexer means a repeated unique name overwrites the earlier
            // index instead of throwing.
            map[weapon.UniqueName] = index;
        }

        return map;
    });

    static readonly Dictionary<int, Weapon> Weapons;

    /// <summary>
    /// An unknown index returns the default value instead of throwing.
    /// </summary>
    public static Weapon? Find(int itemIndex) => Weapons.GetValueOrDefault(itemIndex);
    public static int Count => Weapons.Count;

    /// <summary>Reverse lookup from an item's unique name to its index.</summary>
    public static int? IndexOf(string uniqueName) => IndexByName.Value.TryGetValue(uniqueName, out var i) ? i : null;

    public static IEnumerable<(int Index, Weapon Weapon)> All =>
        Weapons.Select(static entry => (entry.Key, entry.Value));
}
