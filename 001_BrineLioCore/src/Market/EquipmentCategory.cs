/*
 * Seven equipment categories numbered 0 to 6, Weapon being the default.
 */
namespace BrineLio.Core.Market;

public enum EquipmentCategory
{
    Weapon = 0,
    OffHand = 1,
    Head = 2,
    Armor = 3,
    Shoes = 4,
    Bag = 5,
    Cape = 6
}
