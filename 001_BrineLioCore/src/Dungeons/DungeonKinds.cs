using BrineLio.Core.World;

namespace BrineLio.Core.Dungeons;

/// <summary>
/// Bucketing of dungeons. An instance cluster id carries its bucket as a
/// prefix; otherwise the cluster's type decides (<c>DUNGEON_HELL_…</c> for
/// hellgates, <c>DUNGEON_…</c> for static dungeons, <c>*_EXPEDITION_*</c>
/// for expeditions).
/// </summary>
public static class DungeonKinds
{
    private static readonly (string Prefix, DungeonKind Kind)[] InstancePrefixes =
    [
        ("@HELLDUNGEON@", DungeonKind.Hellgate),
        ("@RANDOMDUNGEON@", DungeonKind.Random),
        ("@MISTS@", DungeonKind.Mists),
    ];

    /// <summary>Kind of the dungeon a cluster belongs to, or <c>null</c> when none fits.</summary>
    public static DungeonKind? Classify(string clusterId)
    {
        // Instance prefixes win over the catalog, so these clusters never need a catalog entry. An
        // unknown cluster type yields null rather than a guessed kind.
        foreach (var (prefix, kind) in InstancePrefixes)
            if (clusterId.StartsWith(prefix, StringComparison.Ordinal)) return kind;
        var type = ClusterCatalog.TypeOf(clusterId);
        if (type is null) return null;
        // Must precede the DUNGEON_ check, because every DUNGEON_HELL_ type also starts with
        // DUNGEON_ and would otherwise be classed static.
        if (type.StartsWith("DUNGEON_HELL_", StringComparison.Ordinal)) return DungeonKind.Hellgate;
        if (type.StartsWith("DUNGEON_", StringComparison.Ordinal)) return DungeonKind.Static;
        if (type.Contains("_EXPEDITION_", StringComparison.Ordinal)) return DungeonKind.Expedition;
        return null;
    }
}
