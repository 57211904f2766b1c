namespace BrineLio.Core.Crafting;

/// <summary>
/// Palier de spécialisation : fame requise, bornes de tier concernées, slot débloqué (0 : aucun).
/// </summary>
public sealed record SpecLevel(double Fame, int MinTier, int MaxTier, int Unlock = 0);
