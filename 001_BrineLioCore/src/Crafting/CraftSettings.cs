using BrineLio.Core.Items;

namespace BrineLio.Core.Crafting;

/// <summary>Settings for a crafting calculation; the return rate takes the matching
/// <see cref="DailyCraftBonus"/> for the item category into account.</summary>
public sealed record CraftSettings(
    string City,
    DateTimeOffset NotBefore,
    bool UseFocus = false,
    double StationFee = 0,
    bool Premium = true,
    Market.MarketSellMode SellMode = Market.MarketSellMode.Instant,
    IReadOnlyList<DailyCraftBonus>? DailyBonuses = null,
    bool Transport = false,
    int SpecLevel = 0)
{
    /// <summary>
    /// The city, category and focus arguments are used instead of City and UseFocus, so one
    /// settings object can price other cities or the other focus choice; the daily bonus lookup
    /// uses only the category.
    /// </summary>
    public double ReturnRate(string city, string category, bool focus)
        => GameRules.ReturnRate(city, category, focus, Crafting.DailyCraftBonuses.For(DailyBonuses, category));
}
