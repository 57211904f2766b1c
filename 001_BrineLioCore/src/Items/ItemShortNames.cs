using System.Collections.Concurrent;
using System.Globalization;

namespace BrineLio.Core.Items;

/// <summary>
/// Noms courts des items : le nom complet moins le préfixe/suffixe de tier porté par l'item.
/// </summary>
/// <remarks>
/// Pour chaque tier, on cherche la suite de mots (au plus trois) qui commence ou termine le plus de noms de ce tier.
/// N'est gardé qu'un affixe majoritaire (au moins 25 % des items du tier, plancher 10), pour qu'une coïncidence ne
/// fasse pas disparaître un morceau de nom.
/// Les items numérotés (<c>T4_TOOL_PICKAXE@4</c>…) ne servent pas à la détection.
/// </remarks>
public static class ItemShortNames
{
    private readonly record struct TierAffix(string Text, bool IsPrefix);

    /// <summary><paramref name="item"/> sans le préfixe/suffixe de tier qu'il porte ; <c>null</c> si aucun n'est
    /// détecté pour ce tier en <paramref name="gameCode"/> ou si le nom complet n'en donnerait rien.</summary>
    public static string? WithoutTier(Item item, string gameCode)
    {
        // Returns null when the item has no tier, no name in this language, or no affix detected
        // for its tier.
        if (TierOf(item.UniqueName) is not int tier || NameIn(item, gameCode) is not string full
            || !AffixesFor(gameCode).TryGetValue(tier, out var affix))
            return null;
        // The affix must be followed (prefix) or preceded (suffix) by a space. This stops it from
        // cutting a word in the middle.
        string? without = affix.IsPrefix
            ? full.StartsWith(affix.Text + " ", StringComparison.Ordinal) ? full[(affix.Text.Length + 1)..] : null
            : full.EndsWith(" " + affix.Text, StringComparison.Ordinal) ? full[..^(affix.Text.Length + 1)] : null;
        // Only the first character is upper-cased, using invariant rules.
        return without is { Length: > 0 } s ? char.ToUpper(s[0], CultureInfo.InvariantCulture) + s[1..] : null;
    }

    /// <summary>L'affixe détecté pour <paramref name="tier"/> en <paramref name="gameCode"/> ; <c>null</c> s'il n'y en a pas.</summary>
    public static (string Text, bool IsPrefix)? AffixOf(string gameCode, int tier)
        => AffixesFor(gameCode).TryGetValue(tier, out var a) ? (a.Text, a.IsPrefix) : null;

    /// <summary><c>T4</c> → 4 ; <c>null</c> si l'item n'a pas de tier dans son code (<c>QUESTITEM_…</c>).</summary>
    public static int? TierOf(string uniqueName)
        => uniqueName.Length > 2 && uniqueName[0] == 'T' && char.IsAsciiDigit(uniqueName[1]) && uniqueName[2] == '_'
            ? uniqueName[1] - '0'
            : null;

    private static readonly ConcurrentDictionary<string, IReadOnlyDictionary<int, TierAffix>> Affixes = new(StringComparer.Ordinal);

    /// <summary>
    /// Results are cached per language code. Under concurrent calls, Detect may run more than once
    /// for the same code.
    /// </summary>
    private static IReadOnlyDictionary<int, TierAffix> AffixesFor(string gameCode) => Affixes.GetOrAdd(gameCode, Detect);

    private static IReadOnlyDictionary<int, TierAffix> Detect(string gameCode)
    {
        var result = new Dictionary<int, TierAffix>();
        foreach (var group in ItemCatalog.All.Where(i => !i.UniqueName.Contains('@')).GroupBy(i => TierOf(i.UniqueName)))
        {
            if (group.Key is not int tier)
                continue;
            // Items with no name in this language are left out, both from the counts and from the
            // denominator used by the threshold.
            var names = group.Select(i => NameIn(i, gameCode)).OfType<string>().ToList();
            var counts = new Dictionary<TierAffix, int>();
            foreach (var words in names.Select(n => n.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
                for (int n = 1; n <= MaxWords && n < words.Length; n++)
                {
                    var pre = new TierAffix(string.Join(' ', words[..n]), IsPrefix: true);
                    var suf = new TierAffix(string.Join(' ', words[^n..]), IsPrefix: false);
                    counts[pre] = counts.GetValueOrDefault(pre) + 1;
                    counts[suf] = counts.GetValueOrDefault(suf) + 1;
                }
            if (counts.Count == 0)
                continue;
            // Ties go to the longer text.
            var (affix, hits) = counts.OrderByDescending(p => p.Value).ThenByDescending(p => p.Key.Text.Length).First();
            // With 100 names, at least 25 hits are needed. With 20 names, the floor of 10 applies,
            // not 5.
            if (hits >= Math.Max(10d, names.Count * MinShare))
                result[tier] = affix;
        }
        return result;
    }

    private static string? NameIn(Item item, string gameCode)
    {
        for (var i = 0; i < item.Languages.Count && i < item.Names.Count; i++)
        {
            if (item.Languages[i] != gameCode) continue;
            return item.Names[i].Length > 0 ? item.Names[i] : null;
        }
        return null;
    }

    private const int MaxWords = 3;          // Pas plus : un préfixe plus long mangerait le nom.
    private const double MinShare = 0.25;    // Affixe majoritaire, pas juste le plus fréquent.
}
