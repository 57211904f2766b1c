using System.Globalization;
using System.Linq;
using System.Reflection;

namespace BrineLio.Core.Crafting;

/// Spécialisation d'une catégorie d'objets : les items qu'elle couvre et ses paliers de fame.
public sealed class SpecFameNode
{
    /// Items couverts par la spécialisation.
    private readonly FocusSpecBonus _items;

    /// <summary>
    /// The node does not copy the levels; Parse passes levels whose Fame is already scaled by the
    /// multiplier, so Multiplier is kept for reference and is not applied again here.
    /// </summary>
    public SpecFameNode(
        string id,
        string template,
        double multiplier,
        IReadOnlyList<string> patterns,
        IReadOnlyList<SpecLevel> levels)
    {
        _items = new FocusSpecBonus(0, 1, 8, patterns, false);
        Id = id;
        Template = template;
        Multiplier = multiplier;
        Levels = levels;
    }

    public string Id { get; }

    public string Template { get; }

    /// Multiplicateur appliqué à la fame des paliers.
    public double Multiplier { get; }

    public IReadOnlyList<SpecLevel> Levels { get; }

    public int MaxLevel => Levels.Count;

    public double FameFor(int level) => Levels[level].Fame;

    /// <summary>
    /// Sums levels from inclusive to exclusive, clamped to 0..MaxLevel; e.g. FameBetween(-2, 99) on
    /// 5 levels sums levels 0 through 4, and from &gt;= to gives 0.
    /// </summary>
    public double FameBetween(int from, int to)
    {
        var fame = 0.0;
        for (var level = Math.Max(0, from); level < Math.Min(to, MaxLevel); level++)
        {
            fame += Levels[level].Fame;
        }

        return fame;
    }

    /// La fabrication fait-elle progresser le niveau `level` de la spe ? L'item doit être
    /// couvert et son tier compris entre les tiers minimal et maximal du palier.
    public bool Counts(string uniqueName, int level)
        => level >= 0
            && level < MaxLevel
            && Covers(uniqueName)
            && CraftScan.TierOf(uniqueName) switch
            {
                var tier => tier >= Levels[level].MinTier && tier <= Levels[level].MaxTier,
            };

    /// Vrai si un palier débloque un tier d'item à fabriquer.
    public bool UnlocksTiers => Levels.Any(l => l.Unlock > 0);

    /// <summary>
    /// Returns 8 when no level unlocks anything. Otherwise it starts one tier below the first
    /// non-zero unlock and raises it to the highest unlock among the first `level` levels. With
    /// unlocks 0,5,6 this gives 4 at level 0 or 1, 5 at level 2 and 6 at level 3 or more.
    /// </summary>
    public int CraftableTier(int level)
    {
        if (!UnlocksTiers)
        {
            return 8;
        }

        var tier = Levels.First(l => l.Unlock > 0).Unlock - 1;
        for (var i = 0; i < Math.Min(level, MaxLevel); i++)
        {
            tier = Math.Max(tier, Levels[i].Unlock);
        }

        return tier;
    }

    /// L'item, sans son suffixe `@`, est-il couvert à son tier ?
    public bool Covers(string uniqueName)
        => _items.Covers(uniqueName.Split('@')[0], CraftScan.TierOf(uniqueName));
}

/// Catalogue embarqué des spé.
public sealed class SpecFameCatalog
{
    /// <summary>
    /// The resource name must match the embedded item name, which follows the assembly's default
    /// namespace and folder path.
    /// </summary>
    private const string ResourceName = "BrineLio.Core.Items.specfame.tsv";

    /// <summary>
    /// Lazy defers reading and parsing until the first use of Default and then shares one instance;
    /// by default the load is thread-safe.
    /// </summary>
    private static readonly Lazy<SpecFameCatalog> Embedded = new(LoadEmbedded);

    private readonly Dictionary<string, SpecFameNode> _byId;

    private SpecFameCatalog(
        IReadOnlyList<SpecFameNode> nodes,
        IReadOnlyDictionary<string, double> fameValues)
    {
        Nodes = nodes;
        FameValues = fameValues;
        // ToDictionary throws on a duplicate spec id, so each id must appear on only one line of
        // the table.
        _byId = nodes.ToDictionary(n => n.Id, StringComparer.Ordinal);
    }

    /// Valeurs en fame pur par unité des items, lues des lignes `=`.
    public IReadOnlyDictionary<string, double> FameValues { get; }

    public static SpecFameCatalog Default => Embedded.Value;

    public IReadOnlyList<SpecFameNode> Nodes { get; }

    public SpecFameNode? Find(string id) => _byId.GetValueOrDefault(id);

    /// Format (lignes vides et lignes commençant par `!` ou `#` ignorées) :
    /// - `=item TAB valeur` : valeur en fame d'un item ;
    /// - `@famille TAB palier;palier…` : paliers d'une famille, 3 ou 4 champs `:` chacun ;
    /// - `id TAB famille TAB multiplicateur TAB patrons` : une spécialisation, patrons séparés par des espaces.
    public static SpecFameCatalog Parse(string tsv)
    {
        var levelsById = new Dictionary<string, IReadOnlyList<SpecLevel>>(StringComparer.Ordinal);
        var nodes = new List<SpecFameNode>();
        var fameValues = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var line in tsv.Split('\n'))
        {
            var trimmed = line.Trim();
            // The line is trimmed before this check, so a leading tab or space does not hide a
            // comment, and a value column does not keep the trailing carriage return of CRLF
            // lines.
            if (trimmed.Length == 0 || trimmed[0] is '!' or '#')
            {
                continue;
            }

            var columns = trimmed.Split('\t');
            // Valeur absolue d'un item (fame pur par unité).
            if (trimmed[0] == '=' && columns.Length >= 2
                && double.TryParse(columns[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var absoluteValue))
            {
                fameValues[columns[0][1..]] = absoluteValue;
                continue;
            }

            // A repeated family name replaces the earlier levels. A spec line only sees families
            // declared above it, so each `@` line must come before the specs that use it.
            if (trimmed[0] == '@' && columns.Length >= 2)
            {
                // A level with a number that does not parse throws a FormatException and stops the
                // whole load, while a level with the wrong field count is silently dropped. A
                // missing or invalid fourth field means no unlock (0).
                levelsById[columns[0][1..]] = columns[1].Split(';', StringSplitOptions.RemoveEmptyEntries)
                    .Select(level => level.Split(':'))
                    .Where(parts => parts.Length is 3 or 4)
                    .Select(parts => new SpecLevel(
                        double.Parse(parts[0], CultureInfo.InvariantCulture),
                        int.Parse(parts[1], CultureInfo.InvariantCulture),
                        int.Parse(parts[2], CultureInfo.InvariantCulture),
                        parts.Length == 4 && int.TryParse(parts[3], CultureInfo.InvariantCulture, out var unlock)
                            ? unlock
                            : 0))
                    .ToArray();
                continue;
            }

            // Spec lines with fewer than four columns, an unknown family or a multiplier that does
            // not parse are dropped without an error.
            if (columns.Length >= 4
                && levelsById.TryGetValue(columns[1], out var specLevels)
                && double.TryParse(columns[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var specMultiplier))
            {
                nodes.Add(new SpecFameNode(
                    columns[0],
                    columns[1],
                    specMultiplier,
                    columns[3].Split(' ', StringSplitOptions.RemoveEmptyEntries),
                    specLevels.Select(l => l with { Fame = l.Fame * specMultiplier }).ToArray()));
            }
        }

        return new SpecFameCatalog(nodes, fameValues);
    }

    private static SpecFameCatalog LoadEmbedded()
    {
        using var bundled = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException(
                $"Ressource {ResourceName} absente : régénérer avec tools/GenerateSpecFame.cs.");
        using var reader = new StreamReader(bundled);
        return Parse(reader.ReadToEnd());
    }
}
