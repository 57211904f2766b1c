namespace BrineLio.Core.Dungeons;

/// <summary>A dungeon run distilled to its summary fields.</summary>
public sealed record DungeonRun(
    DungeonKind Kind,
    string Name,
    DateTimeOffset Start,
    TimeSpan Duration,
    bool IsCurrent,
    double Fame,
    double FameCredits,
    double Silver,
    IReadOnlyList<string> Deaths,
    IReadOnlyList<DungeonChests> Chests,
    IReadOnlyList<DungeonPlayer> Players)
{
    /// <summary>
    /// Set through an initializer rather than the constructor, so a run can be built without it;
    /// null means the run carries no personal figures for the local player, and readers must check
    /// before use.
    /// </summary>
    public DungeonPersonal? Me { get; init; }
}

/// <summary>One player's contribution to a run.</summary>
public sealed record DungeonPlayer(string Name, double Damage, double Healing, double DamagePerSecond, double DamageTaken = 0, string? Weapon = null);

/// <summary>The local player's personal numbers for a run.</summary>
public sealed record DungeonPersonal(string Name, string Weapon, int PartySize, TimeSpan CombatTime, double BiggestHitTaken, int Debuffs);

/// <summary>How many chests of a given rarity a run produced.</summary>
public sealed record DungeonChests(ChestRarity Rarity, int Count);
