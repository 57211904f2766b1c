namespace BrineLio.Core.Crafting;

/// <summary>Une ligne du plan de focus : un usage (objets craftés distincts ou parcelles de ferme), son nombre d'usages, le focus
/// que chacun coûte et l'argent qu'il rapporte.</summary>
public sealed record FocusPlanStep(
    string UniqueName,
    FocusUse Use,
    int Count,
    double FocusPerUse,
    double ProfitPerUse,
    CraftPick? Pick = null,
    FarmOption? Farm = null)
{
    /// <summary>Focus total consommé par cette ligne.</summary>
    public double FocusUsed => Count * FocusPerUse;

    /// <summary>Argent total récolté/produit par cette ligne.</summary>
    public double Profit => Count * ProfitPerUse;

    /// <summary>Efficacité de la dépense, en silver par point de focus.</summary>
    public double SilverPerFocus => ProfitPerUse / FocusPerUse;

    /// <summary>Ventes journalières de référence de l'objet d'une recette (zone d'achat), 0 s'il est récolté à la ferme. Sert à la
    /// limite de marché : le joueur ne revend pas plus vite que les acheteurs n'achètent.</summary>
    public double SalesPerDay => Pick is { } pick
        ? pick.Result.SoldAt == CraftSaleSite.City ? pick.CitySales.PerDay : pick.BlackMarketSales.PerDay
        : 0;
}

/// <summary>Le plan de focus : les usages, classés par efficacité décroissante, tels que leur somme de focus ≤ le focus disponible.</summary>
public sealed record FocusPlan(IReadOnlyList<FocusPlanStep> Steps, double FocusAvailable)
{
    /// <summary>Focus consommé par les steps.</summary>
    public double FocusUsed => Steps.Sum(s => s.FocusUsed);

    /// <summary>Focus disponible mais non dépensé.</summary>
    public double FocusLeft => FocusAvailable - FocusUsed;

    /// <summary>Argent rapporté par les steps : gain dû au focus pour les crafts, profit pour la ferme.</summary>
    public double Profit => Steps.Sum(s => s.Profit);

    /// <summary>Argent total : profit entier de chaque craft, profit des usages de ferme.</summary>
    public double TotalProfit => Steps.Sum(s => s.Pick is { } pick ? s.Count * pick.Result.ProfitPerCraft : s.Profit);
}

/// <summary>Sélectionne les usages de focus les plus efficaces : craft mono-objet, récolte de ferme, élevage.</summary>
public static class FocusPlanner
{
    /// <summary>
    /// Le plan de focus optimal : on classe les usages par silver par point de focus et on les dépense sans dépasser
    /// <paramref name="focus"/>. <paramref name="cropPlots"/> et <paramref name="animalPlots"/> plafonnent le nombre de parcelles
    /// simultanées.
    /// </summary>
    public static FocusPlan Plan(IEnumerable<CraftPick> picks, FocusSpecs specs,
        IReadOnlyDictionary<string, int> levels, double focus, IEnumerable<FarmOption>? farm = null,
        int cropPlots = 0, int animalPlots = 0)
    {
        // On ne fabrique pas plus que la zone d'achat n'absorbe : au-delà, le focus reste disponible pour un autre usage plutôt que
        // d'alimenter un stock immobilisé.
        var crafts = picks.Where(p => p.Result.Focus is > 0 && p.Result.ProfitPerCraft > 0 && p.Result.FocusGainPerCraft > 0)
            .Select(p => new FocusPlanStep(p.Result.UniqueName, FocusUse.Craft, 0,
                FocusSpecs.FocusCost(p.Result.Focus!.Value, specs.Efficiency(p.Result.UniqueName, levels)),
                p.Result.FocusGainPerCraft, p, null))
            .Where(s => s.SalesPerDay >= s.Pick!.Result.Amount);
        // Farm uses with no profit or no base focus are dropped, so every step that survives has a
        // positive focus cost and a finite silver per focus.
        var harvest = (farm ?? []).Where(f => f.ProfitPerUse > 0 && f.Item.Focus > 0)
            .Select(f => new FocusPlanStep(f.Item.UniqueName,
                f.Item.Kind == FarmKind.Animal ? FocusUse.Animal : FocusUse.Plant,
                0, FocusSpecs.FocusCost(f.Item.Focus, specs.Efficiency(f.Item.UniqueName, levels, farming: true)),
                f.ProfitPerUse, null, f));

        // Efficacité décroissante, départage déterministe par nom unique ; les usages de ferme ne sont
        // retenus que jusqu'à leur place.
        var slots = new Dictionary<FocusUse, int> { [FocusUse.Plant] = cropPlots, [FocusUse.Animal] = animalPlots };
        // Every candidate is visited once, in rank order, and each takes as many uses as both its
        // own limit and the remaining focus allow. Cheaper, less efficient uses can still fill
        // what is left.
        var steps = new List<FocusPlanStep>();
        var left = focus;
        // Ordinal ordering on the unique name breaks ties in efficiency, so equal candidates
        // always produce the same plan on every machine and culture.
        foreach (var c in crafts.Concat(harvest).OrderByDescending(s => s.SilverPerFocus).ThenBy(s => s.UniqueName, StringComparer.Ordinal))
        {
            // A craft is limited to the whole batches the daily sales absorb: with 25 sales per
            // day and 10 items per craft, that gives 2 crafts. A farm use is limited to the plots
            // still free for its kind. Both limits are then capped by the whole uses the remaining
            // focus pays for.
            var count = (int)Math.Min(c.Use == FocusUse.Craft ? Math.Floor(c.SalesPerDay / c.Pick!.Result.Amount) : slots[c.Use],
                Math.Floor(left / c.FocusPerUse));
            // A zero count comes from no free plot, sales below one batch, or too little focus.
            // The step is skipped rather than listed with nothing in it.
            if (count <= 0)
                continue;
            steps.Add(c with { Count = count });
            left -= count * c.FocusPerUse;
            // Plant and animal plots are shared by every farm option of that kind. Later options
            // only get what this one left.
            if (c.Use is not FocusUse.Craft)
                slots[c.Use] -= count;
        }
        // The plan keeps the requested focus rather than the remaining one, so the amount left
        // over can be computed from the steps.
        return new(steps, focus);
    }
}
