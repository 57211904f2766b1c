namespace BrineLio.Core.Gathering;

// One recent harvest event: the resource, quantity, optional value, zone and time.
public sealed record RecentHarvest(
    DateTimeOffset Time,
    BrineLio.Core.Items.Resource Resource,
    int Quantity,
    double? Value,
    string Zone,
    bool IsEstimate = false
);
