/*
 * Indexes catalog items by family and answers free-text searches and exact unique-name lookups.
 * The constructor parses each unique name with VariantName, keeps items that have a non-empty
 * name, stores their simplified names, and groups the variants by family key in
 * tier-then-enchantment order. It also fills a unique-name dictionary. Find simplifies the query
 * the same way as the catalog names, picks at most one best name per family, and then ranks the
 * families. The shared catalog instance is built on the first read of Catalog.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using BrineLio.Core.Items;

namespace BrineLio.Core.Market;

/// <summary>
/// Substring search over the catalog, with one row per progression variant (tier + enchantment) folded
/// into a <see cref="ItemFamily"/>. Every name the catalog has for an item is searched.
/// </summary>
public sealed partial class ItemSearch
{
    public const int MinimumQueryLength = 2;
    public const int DefaultLimit = 30;

    private readonly List<ItemFamily> _families;
    private readonly Dictionary<string, ItemMatch> _byUniqueName;

    /// <summary>Built once, on first use.</summary>
    private static readonly Lazy<ItemSearch> CatalogSearch = new(() => new ItemSearch(ItemCatalog.All));

    public ItemSearch(IEnumerable<Item> items)
    {
        // For a unique name such as "T4_BAG@1" the regex yields tier 4, family "BAG" and
        // enchantment 1. Without the prefix the tier is null, and without the suffix the
        // enchantment is 0.
        _families = items.Where(item => item.Names.Any(name => name.Length > 0))
            .Select(item => (Item: item, Name: VariantName().Match(item.UniqueName)))
            .Select(entry => new ItemVariant(
                entry.Item,
                entry.Name.Groups["tier"].Success ? int.Parse(entry.Name.Groups["tier"].Value, CultureInfo.InvariantCulture) : null,
                entry.Name.Groups["enchantment"].Success ? int.Parse(entry.Name.Groups["enchantment"].Value, CultureInfo.InvariantCulture) : 0,
                [.. entry.Item.Names.Where(name => name.Length > 0).Select(Simplify).Distinct()]))
            .GroupBy(variant => VariantName().Match(variant.Item.UniqueName).Groups["family"].Value, StringComparer.Ordinal)
            .Select(group => new ItemFamily(group.Key, [.. group.OrderBy(v => v.Tier).ThenBy(v => v.Enchantment)]))
            .ToList();

        _byUniqueName = new Dictionary<string, ItemMatch>(StringComparer.Ordinal);
        foreach (var family in _families)
        {
            foreach (var variant in family.Variants)
            {
                // TryAdd keeps the first variant seen for a duplicate unique name and ignores
                // later ones.
                _byUniqueName.TryAdd(variant.Item.UniqueName, new ItemMatch(family, variant.Item));
            }
        }
    }

    public static ItemSearch Catalog => CatalogSearch.Value;

    public IReadOnlyList<ItemMatch> Find(string query, int limit = DefaultLimit)
    {
        var simplified = Simplify(query);
        var words = simplified.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Spaces are not counted, so a query of " a " has length 1 and returns nothing, while "ab"
        // passes.
        if (words.Sum(word => word.Length) < MinimumQueryLength)
        {
            return [];
        }

        // Rejoining the words gives the query a single-space form, which prefix tests can compare
        // directly with simplified names.
        var start = string.Join(' ', words);
        var matches = new List<(ItemMatch Match, bool StartsWith, int Length)>();
        foreach (var family in _families)
        {
            // Only enchantment 0 variants are considered, unless a tier has none; then its enchanted
            // variants stand in for it.
            var best = family.Variants
                .Where(variant => variant.Enchantment == 0
                    || family.Variants.All(other => other.Tier != variant.Tier || other.Enchantment != 0))
                .SelectMany(variant => variant.SimplifiedNames
                    .Select(name => (Variant: variant, Name: name)))
                .Select(candidate => (candidate.Variant,
                    candidate.Name,
                    StartsWith: candidate.Name.StartsWith(start, StringComparison.Ordinal),
                    candidate.Name.Length))
                .OrderByDescending(candidate => candidate.StartsWith)
                .ThenBy(candidate => candidate.Variant.Tier)
                .ThenBy(candidate => candidate.Length)
                .FirstOrDefault(candidate => words.All(word => candidate.Name.Contains(word, StringComparison.Ordinal)));
            // If no name contains every word, FirstOrDefault returns the default tuple with a null
            // Variant, and the family is skipped.
            if (best.Variant is not null)
            {
                matches.Add((new ItemMatch(family, best.Variant.Item), best.StartsWith, best.Length));
            }
        }

        // Prefix matches rank first, then families with a non-empty Tiers, then shorter matched
        // names. The ordinal family key settles any remaining ties.
        return [.. matches
            .OrderByDescending(m => m.StartsWith)
            .ThenByDescending(m => m.Match.Family.Tiers.Count > 0)
            .ThenBy(m => m.Length)
            .ThenBy(m => m.Match.Family.Key, StringComparer.Ordinal)
            .Take(limit)
            .Select(m => m.Match)];
    }

    /// <summary>
    /// Returns null when the unique name is not in the index.
    /// </summary>
    public ItemMatch? Lookup(string uniqueName) => _byUniqueName.GetValueOrDefault(uniqueName);

    /// <summary>
    /// Lowercases, folds diacritics, folds typographic apostrophes to plain ones, and squashes every run
    /// of whitespace to a single space. The game also uses typographic apostrophes and non-breaking
    /// spaces, which a typed query will never contain.
    /// </summary>
    internal static string Simplify(string text)
    {
        var builder = new System.Text.StringBuilder(text.Length);
        var normalized = text.Normalize(System.Text.NormalizationForm.FormD);
        foreach (var c in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                // "Élan’s" becomes "elan's": FormD splits É into E plus a combining accent, which
                // is dropped, and the curly apostrophe becomes a plain one. Any whitespace
                // character, including a non-breaking space, becomes an ordinary space.
                builder.Append(c is '’' or '‘' ? '\'' : char.IsWhiteSpace(c) ? ' ' : char.ToLowerInvariant(c));
            }
        }

        // Splitting and rejoining collapses runs of spaces and trims both ends.
        return string.Join(' ', builder.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Tier and enchantment are each a single digit, so "T10_X" has no tier match and keeps the
    /// whole name as its family.
    /// </summary>
    [GeneratedRegex(@"^(?:T(?<tier>\d)_)?(?<family>.+?)(?:@(?<enchantment>\d))?$")]
    private static partial Regex VariantName();
}

public sealed record ItemVariant(Item Item, int? Tier, int Enchantment, IReadOnlyList<string> SimplifiedNames);
