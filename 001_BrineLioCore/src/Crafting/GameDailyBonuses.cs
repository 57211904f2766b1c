using BrineLio.Protocol.Albion;

namespace BrineLio.Core.Crafting;

/// Les bonus d’artisanat du jour tels que le jeu les a annoncés
/// (voir <see cref="FestivitiesUpdated"/>), avec leur date de fin et l’heure de réception.
public sealed record GameDailyBonuses(
    IReadOnlyList<DailyCraftBonus> Bonuses, DateTimeOffset Until, DateTimeOffset ReceivedAt);

/// Retient le dernier message `FestivitiesUpdated` du jeu ; le dernier vu vaut jusqu’au
/// prochain.
public sealed class FestivityWatch
{
    private readonly Lock _lock = new();
    private FestivitiesUpdated? _latest;

    public void Apply(GameMessage message)
    {
        if (message is FestivitiesUpdated festivities)
            lock (_lock) _latest = festivities;
    }

    /// Les bonus en cours à l’instant donné, avec leur date de fin pour le compte à rebours.
    public GameDailyBonuses? Current(DateTimeOffset now)
    {
        FestivitiesUpdated? latest;
        lock (_lock) latest = _latest;
        // Recomputed on each call from the stored message, so bonuses expire with time even
        // without a new message.
        return latest is { } announced
            ? FromFestivities(announced, FestivityCatalog.Default, now)
            : null;
    }

    /// Les bonus des festivités en cours que le catalogue connaît, valables jusqu’à la
    /// première qui se termine.
    public static GameDailyBonuses? FromFestivities(
        FestivitiesUpdated festivities, FestivityCatalog catalog, DateTimeOffset now)
    {
        // Only festivities running now (start included, end excluded) that the catalog knows
        // contribute; the others are ignored.
        var running = festivities.Festivities
            .Where(f => f.Start <= now && now < f.End)
            .Select(f => (Festivity: f, Bonus: catalog.Find(f.UniqueName)))
            .Where(p => p.Bonus is not null)
            .ToList();
        if (running.Count == 0) return null;

        IReadOnlyList<DailyCraftBonus> bonuses = [.. running.Select(p => p.Bonus!)];
        // The set stays valid until the first one ends, after which it must be recomputed.
        return new GameDailyBonuses(bonuses, running.Min(p => p.Festivity.End), festivities.Timestamp);
    }
}
