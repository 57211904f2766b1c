using BrineLio.Core.Items;

namespace BrineLio.Core.Gathering;

// One bucket of a resource timeline: its start, the quantity and total value harvested in it, and the
// quantity per resource kind.
public sealed record TimelineSlice(
    DateTimeOffset Start,
    int Quantity,
    double Value,
    IReadOnlyDictionary<ResourceKind, int> QuantityByKind
);
