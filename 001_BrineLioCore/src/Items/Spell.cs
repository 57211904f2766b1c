/*
 * Loads an embedded tab-separated spell table once into a map from spell index to Spell, along
 * with the language codes from its header. Each Spell's Names lines up by position with those
 * codes, which lets Name pick a translation and fall back when one is missing.
 */
using BrineLio.Core.Localization;

namespace BrineLio.Core.Items;

// Spell identifiers and names, shipped as an embedded table with names in every supported game
// language. SpellCatalog is the table itself, keyed by spell index.
public sealed record Spell(int Index, string UniqueName, string Sprite, IReadOnlyList<string> Names)
{
    public SpellEffect Effect { get; init; }

    public string Name(AppLanguage language)
    {
        // Uses the requested language's column if the header lists it and this row's entry is
        // non-empty. Otherwise it uses the English column, even if that one is blank.
        var at =
            IndexOf(language.GameCode) is
            var index and >= 0 && index < Names.Count &&
            Names[index].Length > 0
                ? index
                : IndexOf(AppLanguage.English.GameCode);
        // Returns UniqueName when English is missing from the header or the row has too few name
        // columns.
        return at is >= 0 && at < Names.Count ? Names[at] : UniqueName;
    }

    static int IndexOf(string gameCode)
    {
        var codes = SpellCatalog.Languages;
        for (var i = 0; i < codes.Count; i++)
        {
            if (codes[i] == gameCode)
            {
                return i;
            }
        }
        return -1;
    }
}

public static class SpellCatalog
{
    const string ResourceName = "BrineLio.Core.Items.spells.tsv";

    /// <summary>
    /// Lazy reads the resource only on the first use of Find, Count or Languages.
    /// </summary>
    static readonly Lazy<(Dictionary<int, Spell> Spells, IReadOnlyList<string> Languages)> Spells = new(Load);

    public static Spell? Find(int index) => Spells.Value.Spells.GetValueOrDefault(index);

    public static int Count => Spells.Value.Spells.Count;

    public static IReadOnlyList<string> Languages => Spells.Value.Languages;

    static (Dictionary<int, Spell> Spells, IReadOnlyList<string> Languages) Load()
    {
        var spells = new Dictionary<int, Spell>();
        var languages = Array.Empty<string>();
        // A missing resource gives an empty catalog, not an exception.
        using var stream = typeof(Spell).Assembly.GetManifestResourceStream(ResourceName);
        if (stream is null)
        {
            return (spells, languages);
        }
        using var reader = new StreamReader(stream);
        var namesStart = 3;
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            var columns = line.Split('\t');
            if (line.StartsWith('#'))
            {
                // A header line starting with # sets where the names begin. A fourth column titled
                // effect moves them to index 4, and the remaining header columns become the
                // languages.
                namesStart = columns.Length > 3 && columns[3] == "effect" ? 4 : 3;
                languages = columns[namesStart..];
            }
            else if (columns.Length >= namesStart && int.TryParse(columns[0], out var index))
            {
                // Columns 0 to 2 hold the index, unique name and sprite. A repeated index replaces
                // the earlier row.
                spells[index] = new Spell(index, columns[1], columns[2],
                    columns[namesStart..])
                {
                    Effect = namesStart == 4 ? columns[3] switch
                    {
                        "cc" => SpellEffect.CrowdControl,
                        "debuff" => SpellEffect.Debuff,
                        _ => SpellEffect.None,
                    } : SpellEffect.None,
                };
            }
        }
        return (spells, languages);
    }
}
