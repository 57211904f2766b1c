using BrineLio.Core;

namespace BrineLio.Core.Settings;

// Spec tab inputs.
//
// Node is the display name persisted rather than the index. The client sorts the assign list by
// EducationListData.SortNumber, which belongs to the region's own data, so an index chosen here
// would select a different node on a client in another region or after a patch reordered the
// sort numbers. The name is region-specific too, but it survives the sort change and is the same
// string the knowledge screen itself filters on. The assign command sends the display index, so
// the view resolves the name against its own list at launch.
public sealed record SpecTabSettings
{
    public const int MaxLevel = 100;

    /// <summary>
    /// Empty means no node chosen yet; the view resolves it against its own list and finds nothing.
    /// </summary>
    public string Node { get; init; } = string.Empty;

    public int Level { get; init; }

    // Shop per-item purchase.KnowledgeLevel; the widget default when the shop has no value.
    public int Target { get; init; } = MaxLevel;

    /// <summary>
    /// Defaults to zero.
    /// </summary>
    public int MasteryLevel { get; init; }

    // Blank sends ReqCreateItemCount 0, which the client treats as unlimited
    // (RecipeKnowledgeWidget.OnCreateItemCountUpdate). A value runs the shop loop count + 1 times.
    public int? MaxCraftsPerItem { get; init; }

    // The latest ingredient stock the user entered, per ingredient. The shop packet carries only
    // its own table's stock (+0x28), so the grid has nothing to feed the tab; its stock reports
    // are what update this, and it is persisted so a restart does not go back to assuming empty.
    public IReadOnlyList<SpecStockReport> StockReports { get; init; } = [];

    /// <summary>
    /// Written out so StockReports compares element by element in order; the generated version
    /// would compare the list reference.
    /// </summary>
    public bool Equals(SpecTabSettings? other) =>
        other is not null &&
        Node == other.Node &&
        Level == other.Level &&
        Target == other.Target &&
        MasteryLevel == other.MasteryLevel &&
        MaxCraftsPerItem == other.MaxCraftsPerItem &&
        StockReports.SequenceEqual(other.StockReports);

    /// <summary>
    /// Uses the report count rather than the list itself, so equal records hash alike; two
    /// different report lists of the same length collide.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Node, Level, Target, MasteryLevel, MaxCraftsPerItem, StockReports.Count);
}

// A stock number the user typed for one ingredient, stamped when it was typed. The optimizer
// trusts it only within MaterialStockFreshHours of At (SpecPlan.BuildTrust); a stamp the clock
// reads as future (a clock change, or one written on another machine) is not trusted either.
public sealed record SpecStockReport(string Name, int Available, DateTimeOffset At);
