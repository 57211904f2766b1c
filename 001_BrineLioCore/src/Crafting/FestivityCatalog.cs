/*
 * Builds a case-sensitive map from festivity identifier to its daily craft bonus by parsing
 * tab-separated lines, either from given text or, once and lazily, from an embedded resource
 * shared through Default; Find returns null for unknown identifiers.
 */
using System.Globalization;

namespace BrineLio.Core.Crafting;

/// Le bonus quotidien associé à chaque festivité, retrouvé par son identifiant unique.
/// Chaque ligne donne l’identifiant, la catégorie et la valeur du bonus.
public sealed class FestivityCatalog
{
    private const string ResourceName = "BrineLio.Core.Items.festivities.tsv";

    /// <summary>
    /// The resource is read and parsed only on the first access to Default, and a missing resource
    /// throws at that point.
    /// </summary>
    private static readonly Lazy<FestivityCatalog> Embedded = new(LoadEmbedded);

    private readonly Dictionary<string, DailyCraftBonus> _bonuses;

    private FestivityCatalog(Dictionary<string, DailyCraftBonus> bonuses) => _bonuses = bonuses;

    public static FestivityCatalog Default => Embedded.Value;

    public DailyCraftBonus? Find(string uniqueName) => _bonuses.GetValueOrDefault(uniqueName);

    public static FestivityCatalog Parse(string tsv)
    {
        var bonuses = new Dictionary<string, DailyCraftBonus>(StringComparer.Ordinal);
        foreach (var raw in tsv.Split('\n'))
        {
            var fields = raw.TrimEnd('\r').Split('\t');
            // Skips lines with fewer than three fields, an empty identifier, or a leading '#'.
            if (fields.Length < 3 || fields[0].Length == 0 || fields[0][0] == '#') continue;
            // A bonus that does not parse drops the line without error; the invariant culture
            // reads "0.15" with a dot whatever the machine's locale.
            if (!double.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture,
                out var bonus)) continue;
            // If an identifier repeats, the last line wins because the indexer overwrites.
            bonuses[fields[0]] = new DailyCraftBonus(fields[1], bonus);
        }
        return new FestivityCatalog(bonuses);
    }

    private static FestivityCatalog LoadEmbedded()
    {
        using var stream = typeof(FestivityCatalog).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException(
                $"Ressource {ResourceName} absente : régénérer avec tools/GenerateFestivities.cs.");
        using var reader = new StreamReader(stream);
        return Parse(reader.ReadToEnd());
    }
}
