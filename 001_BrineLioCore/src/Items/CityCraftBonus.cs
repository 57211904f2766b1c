using System.Collections.Generic;

namespace BrineLio.Core.Items;

/// <summary>Bonus fractions that apply when crafting inside <see cref="GameRules.CraftCities"/>.</summary>
/// <param name="Crafting">Applied to every category except the refining ones.</param>
/// <param name="Refining">Applied to the refining categories.</param>
/// <param name="Categories">Per-category special bonus.</param>
public sealed record CityCraftBonus(
    double Crafting,
    double Refining,
    IReadOnlyDictionary<string, double> Categories);
