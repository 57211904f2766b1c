using BrineLio.Core.Items;

namespace BrineLio.Core.Crafting;

/// Valeur en fame des fabrications.
public static class CraftFame
{
    /// Multiplicateur des crafts premium.
    public const double PremiumBonus = 1.5;

    /// Facteur d'étude.
    public const double StudyFactor = 3.025;

    private const int MaxDepth = 8;

    /// Fame d'une fabrication : somme des valeurs de ses ressources.
    public static double PerCraft(Recipe recipe)
        => recipe.Resources.Sum(r => r.Count * FameValue(r.UniqueName));

    /// Valeur en fame d'un item : sa valeur absolue, sinon celle des ressources de sa recette
    /// par unité produite.
    public static double FameValue(string uniqueName) => FameValue(uniqueName, 0);

    /// <summary>
    /// A name is valued directly without its `@` suffix, but the recipe lookup keeps the full name.
    /// </summary>
    private static double FameValue(string uniqueName, int depth)
    {
        // Item valorisé directement.
        if (SpecFameCatalog.Default.FameValues.TryGetValue(uniqueName.Split('@')[0], out var direct))
        {
            return direct;
        }

        // Sinon sa recette, en matériaux valorisés.
        // `depth` coupe une boucle de matériaux.
        var recipe = depth < MaxDepth ? RecipeCatalog.Default.Find(uniqueName) : null;
        // Returns 0 for an item with no value and no recipe, for a recipe with no resources, and
        // past MaxDepth. This caps recursion on looping recipes, at the cost of undervaluing very
        // deep chains. The divisor is at least 1, so a zero Amount divides by 1.
        return recipe is not { Resources.Count: > 0 }
            ? 0
            : recipe.Resources.Sum(r => r.Count * FameValue(r.UniqueName, depth + 1)) / Math.Max(1, recipe.Amount);
    }

    /// Seuls les équipements sont mesurés ; hors `SpecUse.Study`, seulement au tier 3.
    public static bool IsMeasured(string uniqueName, CraftFamily family, SpecUse use)
        => family == CraftFamily.Equipment
            && (use == SpecUse.Study || CraftScan.TierOf(uniqueName) == 3);

    /// Seuls les équipements s'étudient.
    public static bool CanStudy(CraftFamily family) => family == CraftFamily.Equipment;
}
