using BrineLio.Core.Crafting;

namespace BrineLio.Core.Settings;

// Focus tab inputs. Levels are keyed by the recipe key the client uses ("CookingBato"), so the
// table works when a cooking row resolves to Einarr's stronger recipe and needs no localised name.
public sealed record FocusTabSettings
{
    // A character's FocusPoint is capped at this; the client refuses to spend past it.
    public const int MaxPoints = 30000;

    /// <summary>
    /// Starts at the cap, so a new user plans with a full FocusPoint pool.
    /// </summary>
    public int Points { get; init; } = MaxPoints;

    // Character slot count (0 to 1000), not slots already planted: the planted count is not in the
    // packet, so the tab derives it per entry from the same RequiredFocusPoint test the client
    // uses. A crop plot is spent priced, unlike an animal pen (client sub_14100E1D0). The two are
    // separate because the ranking cycles crops and pens independently; one combined cap would
    // halve both ceilings, and the client caps CropFarm and RANCH on their own lists (sub_14100E350).
    public int CropPlots { get; init; }

    public int AnimalPlots { get; init; }

    // Refining is what grinds Focus in the stock market running this is built for, so it opens
    // selected. Families are what the caller may craft; orders, which is selling, defaults off
    // (the community orders first, then crafting, then selling).
    public IReadOnlyList<CraftFamily> Families { get; init; } = [CraftFamily.Refining];

    /// <summary>
    /// Starts at 20 sales.
    /// </summary>
    public int MinSales { get; init; } = 20;

    public IReadOnlyDictionary<string, int> Levels { get; init; } = new Dictionary<string, int>();

    /// <summary>
    /// Value equality is written out because the compiler-generated version compares the list and
    /// dictionary by reference; this compares Families in order and Levels as a key-by-key match
    /// regardless of order.
    /// </summary>
    public bool Equals(FocusTabSettings? other) =>
        other is not null &&
        Points == other.Points &&
        CropPlots == other.CropPlots &&
        AnimalPlots == other.AnimalPlots &&
        MinSales == other.MinSales &&
        Families.SequenceEqual(other.Families) &&
        Levels.Count == other.Levels.Count &&
        Levels.All(l => other.Levels.TryGetValue(l.Key, out var level) && level == l.Value);

    /// <summary>
    /// Hashes only Points and the level count, which stay equal for equal records; unequal records
    /// may collide, and that is allowed.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Points, Levels.Count);
}
