/*
 * Parses resource unique names into tier, enchantment and the translation key of the family's
 * short name, and rejects families that are not in the table.
 */
using System.Text.RegularExpressions;

namespace BrineLio.Core.Items;

public static partial class ResourceShortName
{
    // Resource families and the translation keys of their short names.
    public static IReadOnlyDictionary<string, string> Families { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["METALBAR"] = "item.short.metalbar",
        ["PLANKS"] = "item.short.planks",
        ["CLOTH"] = "item.short.cloth",
        ["LEATHER"] = "item.short.leather",
        ["STONEBLOCK"] = "item.short.stoneblock",
    };

    /// <summary>
    /// Returns the family's translation key, not its code. For example, T4_PLANKS@2 gives (4, 2,
    /// "item.short.planks"), and an unknown family gives null.
    /// </summary>
    public static (int Tier, int Enchantment, string Family)? Parse(string uniqueName)
    {
        var match = Pattern().Match(uniqueName);
        if (!match.Success || !Families.TryGetValue(match.Groups["family"].Value, out var family))
        {
            return null;
        }
        var enchantment = match.Groups["enchantment"].Success ? int.Parse(match.Groups["enchantment"].Value) : 0;
        return (int.Parse(match.Groups["tier"].Value), enchantment, family);
    }

    /// <summary>
    /// Tier must be 1 to 8 and enchantment 0 to 4, with 0 when there is no @ suffix. A _LEVEL digit
    /// is matched but discarded.
    /// </summary>
    [GeneratedRegex("^T(?<tier>[1-8])_(?<family>[A-Z]+)(_LEVEL\\d)?(@(?<enchantment>[0-4]))?$")]
    private static partial Regex Pattern();
}
