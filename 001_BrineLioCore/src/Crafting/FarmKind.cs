namespace BrineLio.Core.Crafting;

/// <summary>
/// The kinds of farming, animal or plant.
/// </summary>
public enum FarmKind
{
    Plant = 0,
    Animal = 1
}
