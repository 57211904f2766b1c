/*
 * Loads crafting recipes from tab-separated text, either the embedded resource, parsed once on
 * first use of Default, or text passed to Parse, and looks them up by unique name. An item's value
 * is its recipe's intrinsic value. Failing that, it is derived by recursing through the recipe's
 * inputs. Results are cached under one lock, so concurrent callers share the cache. Lookups cut
 * off by the depth cap of eight are left out of the cache.
 */
using System.Globalization;
using System.Threading;

namespace BrineLio.Core.Items;

/// <summary>Catalogue des recettes de fabrication (livré embarqué).</summary>
public sealed class RecipeCatalog
{
    private const string ResourceName = "BrineLio.Core.Items.recipes.tsv";

    /// <summary>
    /// With this constructor, Lazy runs LoadEmbedded once even under concurrent first access, and a
    /// thrown exception is cached and rethrown to later callers.
    /// </summary>
    private static readonly Lazy<RecipeCatalog> Embedded = new(LoadEmbedded);

    private readonly Dictionary<string, Recipe> _recipes;
    /// <summary>
    /// A cached null records that an item has no derivable value, so ValueOf does not retry it.
    /// </summary>
    private readonly Dictionary<string, double?> _values = new(StringComparer.Ordinal);
    private readonly Lock _lock = new();
    /// <summary>How often the depth cap has cut a lookup off; only touched under _lock.</summary>
    private int _cutOffs;

    private RecipeCatalog(Dictionary<string, Recipe> recipes)
    {
        _recipes = recipes;
    }

    public static RecipeCatalog Default => Embedded.Value;

    public int Count => _recipes.Count;

    public Recipe? Find(string uniqueName) => _recipes.GetValueOrDefault(uniqueName);

    /// <summary>Tous les UniqueName d'objets fabricables.</summary>
    public IEnumerable<string> UniqueNames => _recipes.Keys;

    /// <summary>Valeur d'un objet : intrinsèque, sinon déduite de ses ingrédients ; null si inconnue.</summary>
    public double? ItemValue(string uniqueName)
    {
        lock (_lock)
        {
            return ValueOf(uniqueName, 0);
        }
    }

    /// <summary>
    /// Example: a recipe with Amount 2 and inputs A×3 (value 4) and B×1 (value 10) costs 22 and
    /// yields 11.
    /// </summary>
    private double? ValueOf(string uniqueName, int depth)
    {
        if (_values.TryGetValue(uniqueName, out var cached))
        {
            return cached;
        }

        // This snapshot shows afterwards whether this call or any nested call hit the depth cap.
        var cutOffs = _cutOffs;
        double? value = null;
        if (depth >= 8)
        {
            _cutOffs++;
        }
        else if (Find(uniqueName) is { } recipe)
        {
            if (recipe.ItemValue is { } intrinsic)
            {
                value = intrinsic;
            }
            else if (recipe.Resources.Count > 0)
            {
                var totalCost = 0.0;
                foreach (var input in recipe.Resources)
                {
                    if (ValueOf(input.UniqueName, depth + 1) is not { } inputValue)
                    {
                        // NaN marks an input with no value, so the whole item becomes null.
                        totalCost = double.NaN;
                        break;
                    }

                    totalCost += inputValue * input.Count;
                }

                // Parse forces Amount to at least 1, so this division never divides by zero.
                value = double.IsNaN(totalCost) ? null : totalCost / recipe.Amount;
            }
        }

        // Stored even when null, but not when the depth cap cut off this item or one of its
        // inputs: asked from nearer the top, it may still have a value.
        if (_cutOffs == cutOffs)
        {
            _values[uniqueName] = value;
        }

        return value;
    }

    /// <summary>Analyse le format tsv généré par tools/GenerateRecipes.cs.</summary>
    public static RecipeCatalog Parse(string tsv)
    {
        var recipes = new Dictionary<string, Recipe>(StringComparer.Ordinal);
        foreach (var line in tsv.Split('\n'))
        {
            var fields = line.TrimEnd('\r').Split('\t');
            // A blank line has an empty first field and is skipped here.
            if (line.StartsWith('#') || fields[0].Length == 0)
            {
                continue;
            }

            if (fields.Length < 8)
            {
                // Short rows are padded with empty strings, so missing columns parse as null or
                // empty instead of throwing on the index.
                var padded = new List<string>(fields);
                padded.AddRange(Enumerable.Repeat(string.Empty, 8 - fields.Length));
                fields = padded.ToArray();
            }

            // A later row with the same key replaces an earlier one. Column 3 falls back to 1
            // unless it parses above zero, and column 4 falls back to 0.
            recipes[fields[0]] = new Recipe(
                fields[0],
                Number(fields[1]),
                Number(fields[2]) is { } f ? (int)f : null,
                Number(fields[3]) is > 0 ? (int)Number(fields[3])! : 1,
                Number(fields[4]) ?? 0,
                Inputs(fields[5]),
                Inputs(fields[6]),
                fields[7]);
        }

        return new RecipeCatalog(recipes);
    }

    private static double? Number(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;

    /// <summary>
    /// Parses comma-separated "name:count" pairs, where a trailing "!" on the count sets the third
    /// argument to false. For example, "X:2!,Y:3" gives (X,2,false) and (Y,3,true). Malformed
    /// pairs, or names containing ':', are dropped.
    /// </summary>
    private static IReadOnlyList<RecipeInput> Inputs(string text) =>
        [.. text
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Split(':'))
            .Where(parts => parts.Length == 2 && int.TryParse(parts[1].TrimEnd('!'), NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            .Select(parts => new RecipeInput(
                parts[0],
                int.Parse(parts[1].TrimEnd('!'), CultureInfo.InvariantCulture),
                !parts[1].EndsWith('!')))];

    private static RecipeCatalog LoadEmbedded()
    {
        // A missing resource throws here, and through Lazy every read of Default fails the same
        // way.
        using var stream = typeof(RecipeCatalog).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException(
                $"Ressource {ResourceName} absente : régénérer avec tools/GenerateRecipes.cs.");
        using var reader = new StreamReader(stream);
        return Parse(reader.ReadToEnd());
    }
}
