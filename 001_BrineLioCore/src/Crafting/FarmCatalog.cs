using System.Globalization;
using BrineLio.Core.Market;

namespace BrineLio.Core.Crafting;

/// Les produits des fermes, avec le focus qu’ils demandent et le bonus associé.
public enum FarmKind { Crop, Animal }

public sealed record FarmItem(string UniqueName, FarmKind Kind, int Focus, double Bonus);

public sealed record FarmOption(FarmItem Item, double UnitValue)
{
    /// Neuf productions par usage.
    public const int PerPlot = 9;

    /// Silver gagné par usage : le bonus appliqué aux neuf productions.
    public double ProfitPerUse => PerPlot * Item.Bonus * UnitValue;
}

public sealed class FarmCatalog
{
    private const string ResourceName = "BrineLio.Core.Items.farm.tsv";

    /// <summary>
    /// Lazy loading reads the embedded resource only on first use and only once, even across
    /// threads.
    /// </summary>
    private static readonly Lazy<FarmCatalog> Embedded = new(LoadEmbedded);

    private FarmCatalog(IReadOnlyList<FarmItem> items) => Items = items;

    public static FarmCatalog Default => Embedded.Value;

    public IReadOnlyList<FarmItem> Items { get; }

    /// Chaque produit avec sa valeur unitaire : la meilleure offre de vente (qualité
    /// normale, à la ville du réglage, pas plus ancienne que la limite du réglage), sinon la
    /// meilleure offre d’achat diminuée de la taxe de vente.
    public IReadOnlyList<FarmOption> Options(
        IReadOnlyDictionary<string, IReadOnlyList<MarketQuote>> quotes,
        CraftSettings settings)
    {
        var keptSales = 1 - MarketAnalysis.SalesTax(settings.Premium);
        var options = new List<FarmOption>();
        foreach (var item in Items)
        {
            var fresh = (quotes.GetValueOrDefault(item.UniqueName) ?? [])
                .Where(q => q.City == settings.City && q.Quality == 1)
                .ToList();
            // The lowest fresh sell offer wins; only without one does the highest buy offer count,
            // reduced by tax: 1000 at 4% tax gives 960.
            var value = fresh.Select(q => q.Sell).OfType<MarketOffer>()
                    .Where(o => o.Date >= settings.NotBefore)
                    .Select(o => (double?)o.Silver).Min()
                ?? fresh.Select(q => q.Buy).OfType<MarketOffer>()
                    .Where(o => o.Date >= settings.NotBefore)
                    .Select(o => (double?)o.Silver).Max() * keptSales;
            // Products with no fresh quote or a zero value are left out rather than listed at
            // zero.
            if (value is > 0) options.Add(new FarmOption(item, value.Value));
        }
        return options;
    }

    /// Entier signé, décimal à point. Les commentaires et les lignes vides sont ignorés.
    public static FarmCatalog Parse(string tsv)
    {
        var items = new List<FarmItem>();
        foreach (var raw in tsv.Split('\n'))
        {
            var fields = raw.TrimEnd('\r').Split('\t');
            // A line with fewer than four fields, or with an empty name, is skipped; a non-numeric
            // focus or bonus throws instead.
            if (raw.StartsWith('#') || fields.Length < 4 || fields[0].Length == 0) continue;
            items.Add(new FarmItem(
                fields[0],
                fields[1] == "animal" ? FarmKind.Animal : FarmKind.Crop,
                int.Parse(fields[2], CultureInfo.InvariantCulture),
                double.Parse(fields[3], CultureInfo.InvariantCulture)));
        }
        return new FarmCatalog(items);
    }

    private static FarmCatalog LoadEmbedded()
    {
        using var stream = typeof(FarmCatalog).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException(
                $"Ressource {ResourceName} absente : régénérer avec tools/GenerateRecipes.cs.");
        using var reader = new StreamReader(stream);
        return Parse(reader.ReadToEnd());
    }
}
