using System.Collections.Generic;
using System.Linq;

namespace BrineLio.Core.Crafting;

/// Un bonus d’artisanat quotidien : la catégorie concernée et sa valeur.
public sealed record DailyCraftBonus(string Category, double Bonus);

/// Les bonus quotidiens : le début de la journée de jeu, qui redémarre tous les jours à
/// heure fixe en UTC, les bonus encore valables à un instant donné et leur somme par
/// catégorie.
public static class DailyCraftBonuses
{
    /// Nombre maximal de bonus quotidiens.
    public const int MaxCount = 4;

    /// <summary>
    /// Game day start: the last 10:00 UTC at or before now. At 08:00 UTC it is 10:00 UTC the
    /// previous day; at 10:00 UTC exactly it is that same instant.
    /// </summary>
    public static DateTimeOffset DayStart(DateTimeOffset now)
    {
        var u = now.ToUniversalTime();
        var start = new DateTimeOffset(u.Year, u.Month, u.Day, ResetHourUtc, 0, 0, TimeSpan.Zero);
        return u < start ? start.AddDays(-1) : start;
    }

    /// <summary>
    /// An announced end date takes precedence over the choice time; without one, a choice made
    /// before this game day or after now gives no bonus.
    /// </summary>
    public static IReadOnlyList<DailyCraftBonus> Current(
        IReadOnlyList<DailyCraftBonus> bonuses,
        DateTimeOffset? chosenAt,
        DateTimeOffset now,
        DateTimeOffset? until = null)
    {
        DateTimeOffset end;
        if (until is { } announced) end = announced;
        else if (chosenAt is { } at && at >= DayStart(now) && at <= now) return bonuses;
        else return [];
        return now < end ? bonuses : [];
    }

    /// <summary>
    /// Bonuses in the same category add up: two bonuses of 0.10 and 0.15 give 0.25. A null list or
    /// an unknown category gives 0.
    /// </summary>
    public static double For(IReadOnlyList<DailyCraftBonus>? bonuses, string category) =>
        bonuses?.Where(b => b.Category == category).Sum(b => b.Bonus) ?? 0;

    /// Les valeurs que peut prendre un bonus quotidien.
    public static IReadOnlyList<double> Values { get; } = [0.10, 0.15, 0.20];

    /// L’heure du reset, en UTC. C’est un horaire fixe, pas une durée à partir de l’action.
    public const int ResetHourUtc = 10;
}
