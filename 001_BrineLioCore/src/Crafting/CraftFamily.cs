/*
 * Four crafting families with fixed values; SpecLeveling passes an order's family to
 * CraftFame.CanStudy to decide whether studying is offered.
 */
namespace BrineLio.Core.Crafting;

public enum CraftFamily
{
    Equipment = 0,
    Refining = 1,
    Cooking = 2,
    Alchemy = 3
}
