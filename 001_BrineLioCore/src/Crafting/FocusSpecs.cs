using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using BrineLio.Core.Items;

namespace BrineLio.Core.Crafting;

/// <summary>
/// Un bonus de spécialisation : efficacité par niveau, bornes de tier et motifs des objets couverts.
/// </summary>
public sealed class FocusSpecBonus(double perLevel, int minTier, int maxTier, IReadOnlyList<string> patterns, bool farming = false)
{
    /// <summary>
    /// A "?" in a pattern stands for one tier digit from 1 to 8, and a "*" stands for any run of
    /// characters. Everything else is escaped, so it matches literally. The anchors make the whole
    /// base name match, not just a part of it.
    /// </summary>
    private readonly Regex[] _patterns = [.. patterns.Select(p => new Regex(
        "^" + Regex.Escape(p).Replace("\\?", "[1-8]").Replace("\\*", ".*") + "$", RegexOptions.CultureInvariant))];

    /// <summary>Efficacité apportée par un niveau de spécialisation.</summary>
    public double PerLevel { get; } = perLevel;

    /// <summary>Bonus de farming (parcelles, enclos) plutôt que de craft.</summary>
    public bool Farming { get; } = farming;

    /// <summary>
    /// Couvre l'objet de base <paramref name="baseName"/> de tier <paramref name="tier"/> ? Les motifs se composent
    /// de deux jokers, <c>?</c> (un chiffre de tier) et <c>*</c> (toute suite de caractères).
    /// </summary>
    public bool Covers(string baseName, int tier) => tier >= minTier && tier <= maxTier && _patterns.Any(p => p.IsMatch(baseName));
}

/// <summary>
/// Une spécialisation : un nœud de l'arbre, le groupe auquel elle est rattachée (elle-même pour une spécialisation de groupe),
/// et les bonus qu'elle accorde par niveau. Les textes sont ceux du jeu, par code langue — reproduits tels quels,
/// comme les noms d'objets.
/// </summary>
public sealed class FocusSpecNode(string id, string group, IReadOnlyList<FocusSpecBonus> bonuses,
    IReadOnlyDictionary<string, string> titles, IReadOnlyDictionary<string, string> groupTitles)
{
    /// <summary>Nom unique de la spécialisation — clé des niveaux.</summary>
    public string Id { get; } = id;

    /// <summary>Nom unique du groupe ; égal à <see cref="Id"/> pour une spécialisation de groupe.</summary>
    public string Group { get; } = group;

    /// <summary>Bonus de craft et de farming, avec leurs conditions d'objet.</summary>
    public IReadOnlyList<FocusSpecBonus> Bonuses { get; } = bonuses;

    /// <summary>Vraie pour une spécialisation de groupe.</summary>
    public bool IsMastery => Id == Group;

    /// <summary>Titre dans la langue du jeu, à défaut l'anglais ; le nom unique s'il manque aux deux.</summary>
    public string Title(string gameLanguage) => Pick(titles, gameLanguage) ?? Id;

    /// <summary>Nom du groupe dans la langue du jeu, à défaut l'anglais ; le code du groupe s'il manque aux deux.</summary>
    public string GroupTitle(string gameLanguage) => Pick(groupTitles, gameLanguage) ?? Group;

    /// <summary>
    /// An empty text counts as missing just like an absent key. This makes a blank cell in the
    /// table fall back to English, then to the caller's default.
    /// </summary>
    private static string? Pick(IReadOnlyDictionary<string, string> texts, string language) =>
        texts.GetValueOrDefault(language) is { Length: > 0 } text ? text : texts.GetValueOrDefault("EN-US") is { Length: > 0 } en ? en : null;
}

/// <summary>
/// Les spécialisations de focus, leurs bonus d'efficacité, et le coût en focus d'une recette. Le coût de focus est divisé par
/// une puissance de <see cref="FocusCostBase"/> de l'efficacité totale.
/// </summary>
public sealed class FocusSpecs
{
    private const string ResourceName = "BrineLio.Core.Items.specs.tsv";
    /// <summary>
    /// Each point of efficiency divides the focus cost by this base, so cost falls geometrically.
    /// An efficiency of 100 gives about 1.00696^100 ≈ 2.0, which halves the cost.
    /// </summary>
    private const double FocusCostBase = GameRules.FocusCostReductionConstant;
    private const int SpecLevelCap = 100;
    private static readonly Lazy<FocusSpecs> Embedded = new(LoadEmbedded);

    private FocusSpecs(IReadOnlyList<FocusSpecNode> nodes) => Nodes = nodes;

    /// <summary>Les specs embarquées avec Core.</summary>
    public static FocusSpecs Default => Embedded.Value;

    /// <summary>L'arbre des spécialisations, dans l'ordre des lignes du fichier.</summary>
    public IReadOnlyList<FocusSpecNode> Nodes { get; }

    /// <summary>
    /// Efficacité totale des niveaux d'un joueur (<paramref name="levels"/> : nom unique de spécialisation → niveau) pour l'objet
    /// <paramref name="uniqueName"/>, en craft ou en farming.
    /// </summary>
    public double Efficiency(string uniqueName, IReadOnlyDictionary<string, int> levels, bool farming = false)
    {
        // The text after "@" is dropped, so one pattern covers every variant of a base item. The
        // tier is still read from the full name.
        var baseName = uniqueName.Split('@')[0];
        var tier = CraftScan.TierOf(uniqueName);
        return Nodes.Sum(n =>
        {
            // Missing or non-positive levels add nothing. Only bonuses of the requested kind,
            // craft or farming, count, and every covering bonus of every node adds up with no cap
            // on the level.
            var level = levels.GetValueOrDefault(n.Id);
            return level <= 0 ? 0 : level * n.Bonuses.Where(b => b.Farming == farming && b.Covers(baseName, tier)).Sum(b => b.PerLevel);
        });
    }

    /// <summary>
    /// Efficacité de la seule spécialisation de l'objet au niveau <paramref name="level"/> : le meilleur bonus de craft d'une
    /// spécialisation hors groupe couvrant l'objet, multiplié par le niveau plafonné à 100.
    /// </summary>
    public double SpecEfficiency(string uniqueName, int level)
    {
        if (level <= 0)
            return 0;
        var baseName = uniqueName.Split('@')[0];
        var tier = CraftScan.TierOf(uniqueName);
        // The best single non-group node is kept here rather than a sum over nodes. If no node
        // covers the item, the result is 0.
        var bonus = Nodes.Where(n => !n.IsMastery)
            .Select(n => n.Bonuses.Where(b => !b.Farming && b.Covers(baseName, tier)).Sum(b => b.PerLevel))
            .DefaultIfEmpty(0).Max();
        return Math.Min(level, SpecLevelCap) * bonus;
    }

    /// <summary>
    /// Focus consommé pour fabriquer une unité à efficacité totale <paramref name="efficiency"/> :
    /// <c>baseFocus / 1.00695555^efficiency</c>.
    /// </summary>
    public static double FocusCost(double baseFocus, double efficiency) =>
        baseFocus / Math.Pow(FocusCostBase, efficiency);

    /// <summary>Parse le TSV brut des specs : lignes de commentaire <c>#</c> portant les codes langue, puis lignes de nœud.</summary>
    public static FocusSpecs Parse(string tsv)
    {
        var nodes = new List<FocusSpecNode>();
        var languages = Array.Empty<string>();
        // CRLF and LF files both parse, because each line loses any trailing carriage return
        // before its cells are split.
        foreach (var raw in tsv.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            var f = line.Split('\t');
            // A header line sets the language codes for every node line that follows it, until the
            // next header. Node lines before any header get no titles.
            if (line.StartsWith('#'))
            {
                // Colonnes au-delà de id/group/bonuses : les codes langue des titres, puis ceux des noms de groupe.
                languages = f.Length > 3 ? f.Skip(3).Take((f.Length - 3) / 2).ToArray() : [];
            }
            else if (f.Length >= 3 && f[0].Length > 0)
            {
                // A bonus is "perLevel;minTier;maxTier;patterns", optionally prefixed with
                // "farm;", and patterns are separated by spaces. Cells with any other field count
                // are silently dropped. Numbers are parsed invariantly, so a bad number throws.
                var bonuses = f[2].Split('|', StringSplitOptions.RemoveEmptyEntries)
                    .Select(b => b.Split(';'))
                    .Select(p => p.Length == 5 && p[0] == "farm" ? (Farming: true, p[1..]) : (Farming: false, p))
                    .Where(b => b.Item2.Length == 4)
                    .Select(b => new FocusSpecBonus(double.Parse(b.Item2[0], CultureInfo.InvariantCulture),
                        int.Parse(b.Item2[1], CultureInfo.InvariantCulture), int.Parse(b.Item2[2], CultureInfo.InvariantCulture),
                        b.Item2[3].Split(' ', StringSplitOptions.RemoveEmptyEntries), b.Farming))
                    .ToList();
                var titles = new Dictionary<string, string>(StringComparer.Ordinal);
                var groupTitles = new Dictionary<string, string>(StringComparer.Ordinal);
                // Every known language gets an entry, even an empty one when the row is short.
                // Pick then treats that empty entry as missing.
                for (var k = 0; k < languages.Length; k++)
                {
                    titles[languages[k]] = f.ElementAtOrDefault(3 + k) ?? string.Empty;
                    groupTitles[languages[k]] = f.ElementAtOrDefault(3 + languages.Length + k) ?? string.Empty;
                }
                nodes.Add(new FocusSpecNode(f[0], f[1], bonuses, titles, groupTitles));
            }
        }
        return new(nodes);
    }

    private static FocusSpecs LoadEmbedded()
    {
        // The resource name includes the assembly's default namespace and folder path, so moving
        // or renaming the file breaks loading with this exception.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"Ressource {ResourceName} absente : régénérer avec tools/GenerateRecipes.cs.");
        using var reader = new StreamReader(stream);
        return Parse(reader.ReadToEnd());
    }
}
