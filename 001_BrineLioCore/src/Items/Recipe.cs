using BrineLio.Core.Localization;

namespace BrineLio.Core.Items;

/// <summary>
/// Recette : coûts d'artisanat d'un item.
/// </summary>
/// <param name="UniqueName">Item crafté.</param>
/// <param name="ItemValue">Sa cote ; <c>null</c> si la recette n'en a pas.</param>
/// <param name="Focus">Coût en focus ; <c>null</c> quand la recette ne consomme pas de focus.</param>
/// <param name="Amount">Pièces produites par recette.</param>
/// <param name="Silver">Argent pour fabriquer la recette.</param>
/// <param name="Resources">Items consommés.</param>
/// <param name="Upgrade">Items consommés par l'amélioration.</param>
/// <param name="Category">Catégorie de la recette.</param>
public sealed record Recipe(
    string UniqueName,
    double? ItemValue,
    int? Focus,
    int Amount,
    double Silver,
    IReadOnlyList<RecipeInput> Resources,
    IReadOnlyList<RecipeInput> Upgrade,
    string Category = "");

/// <param name="Returned"><c>false</c> : ressource consommée au craft mais jamais rendue par le craft.</param>
public sealed record RecipeInput(string UniqueName, int Count, bool Returned = true);
