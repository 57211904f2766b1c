using BrineLio.Core.Localization;

namespace BrineLio.Core.Items;

/// <summary>
/// Ressource consommée par une fabrication — matériau brut, ou composant (runes,
/// âmes, reliques...) dont le nom unique référence un item avec tier.
/// </summary>
public sealed record Resource
{
    /// <summary>
    /// Explicit constructor and Deconstruct keep positional construction and deconstruction like a
    /// positional record.
    /// </summary>
    public Resource(string UniqueName, ResourceKind Kind, int Tier, int Enchantment)
    {
        this.UniqueName = UniqueName;
        this.Kind = Kind;
        this.Tier = Tier;
        this.Enchantment = Enchantment;
    }

    public string UniqueName { get; init; }

    public ResourceKind Kind { get; init; }

    /// <summary>Tier de la ressource.</summary>
    public int Tier { get; init; }

    public int Enchantment { get; init; }

    /// <summary>Nom localisé de la ressource, ou son nom unique à défaut.</summary>
    public string Name(AppLanguage language) =>
        ItemCatalog.Find(UniqueName)?.Name(language) ?? UniqueName;

    /// <summary>Libellé du tier, sans nom (« 8 », « 7.2 »).</summary>
    public string TierLabel => Enchantment > 0 ? $"{Tier}.{Enchantment}" : $"{Tier}";

    public void Deconstruct(out string UniqueName, out ResourceKind Kind, out int Tier, out int Enchantment)
    {
        UniqueName = this.UniqueName;
        Kind = this.Kind;
        Tier = this.Tier;
        Enchantment = this.Enchantment;
    }
}
