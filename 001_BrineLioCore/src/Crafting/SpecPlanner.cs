using System.Linq;

namespace BrineLio.Core.Crafting;

/// Comment une pick progresse sur la spé, avec sa fame et son coût par fabrication.
public sealed record SpecOption(
    CraftPick Pick,
    SpecUse Use,
    double FamePerCraft,
    double CostPerCraft,
    bool Approximate)
{
    public string UniqueName => Pick.Result.UniqueName;

    /// Ventes par jour : ville et marché noir.
    public double SalesPerDay => Pick.CitySales.PerDay + Pick.BlackMarketSales.PerDay;

    /// <summary>
    /// This gives infinity or NaN when FamePerCraft is 0, so callers must filter out options that
    /// earn no fame.
    /// </summary>
    public double CostPerFame => CostPerCraft / FamePerCraft;

    public int? MaxCrafts { get; init; }

    public int? IngredientCrafts { get; init; }

    public CraftSaleSite? SoldAt { get; init; }
}

/// Une étape du plan : `Crafts` fabrications de l'option pour passer de `FromLevel` à `ToLevel`.
public sealed record SpecStep(int FromLevel, int ToLevel, SpecOption Option, int Crafts)
{
    /// <summary>
    /// Crafts are whole numbers, so the fame of a step can exceed what the levels need.
    /// </summary>
    public double Fame => Crafts * Option.FamePerCraft;

    public double Cost => Crafts * Option.CostPerCraft;
}

/// Plan de progression : ses étapes, la fame à gagner et le niveau éventuel où il bloque.
public sealed record SpecPlan(IReadOnlyList<SpecStep> Steps, double FameNeeded, int? StuckAtLevel)
{
    public double Cost => Steps.Sum(s => s.Cost);

    /// <summary>
    /// The counts are widened to long before summing so large plans do not overflow int.
    /// </summary>
    public long Crafts => Steps.Sum(s => (long)s.Crafts);
}
